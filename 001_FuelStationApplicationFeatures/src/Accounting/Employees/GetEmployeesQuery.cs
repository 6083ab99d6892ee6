/*
 * Parameterless query for every employee, answered as a list of EmployeeDto.
 */
using MediatR;

namespace FuelStation.Application.Features.Accounting.Employees;

public record GetEmployeesQuery : IRequest<List<EmployeeDto>>;
