/*
 * Read-only employee shape returned by GetEmployeesQueryHandler, one per row.
 */
namespace FuelStation.Application.Features.Accounting.Employees;

public record EmployeeDto(
    Guid Id, 
    string Name, 
    string Position, 
    decimal Salary, 
    DateOnly HireDate
);
