using MediatR;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Accounting.Employees;

public class UpdateEmployeeCommandHandler : IRequestHandler<UpdateEmployeeCommand>
{
    private readonly IAppDbContext _db;
    public UpdateEmployeeCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateEmployeeCommand req, CancellationToken ct)
    {
        // A missing employee raises KeyNotFoundException before any field is changed.
        var e = await _db.Employees.FindAsync(new object[] { req.Id }, ct)
                ?? throw new KeyNotFoundException("الموظف غير موجود.");

        // HireDate is never updated; only name, position and salary change. This command has no
        // validator.
        e.Name = req.Name;
        e.Position = req.Position;
        e.Salary = req.Salary;

        await _db.SaveChangesAsync(ct);
    }
}
