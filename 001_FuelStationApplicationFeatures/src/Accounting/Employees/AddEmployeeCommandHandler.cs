/*
 * Creates an employee by copying name, position, salary and hire date onto a new Employee, saving
 * it, and returning its Id read after the save. Input rules sit in AddEmployeeCommandValidator,
 * not here.
 */
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;

namespace FuelStation.Application.Features.Accounting.Employees;

public class AddEmployeeCommandHandler : IRequestHandler<AddEmployeeCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddEmployeeCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddEmployeeCommand req, CancellationToken ct)
    {
        var emp = new Employee
        {
            Name = req.Name,
            Position = req.Position,
            Salary = req.Salary,
            HireDate = req.HireDate
        };

        _db.Employees.Add(emp);
        await _db.SaveChangesAsync(ct);
        return emp.Id;
    }
}
