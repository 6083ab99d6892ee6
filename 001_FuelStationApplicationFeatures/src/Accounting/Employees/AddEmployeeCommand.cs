/*
 * Command to create an employee, needing "Employee.Manage" and answered with the new employee's
 * Guid.
 */
using MediatR;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Accounting.Employees;

public record AddEmployeeCommand(
    string Name,
    string Position,
    decimal Salary,
    DateOnly HireDate
) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Employee.Manage";
}
