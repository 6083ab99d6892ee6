/*
 * Command to change an employee's name, position and salary by Id, needing "Employee.Manage".
 */
using MediatR;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Accounting.Employees;

public record UpdateEmployeeCommand(
    Guid Id,
    string Name,
    string Position,
    decimal Salary
) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Employee.Manage";
}
