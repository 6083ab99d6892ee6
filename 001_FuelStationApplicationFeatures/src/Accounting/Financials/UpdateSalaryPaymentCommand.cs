/*
 * Overwrites an existing salary payment's employee, amount and date. It throws
 * KeyNotFoundException when the id is unknown.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record UpdateSalaryPaymentCommand(Guid Id, Guid EmployeeId, decimal Amount, DateOnly Date)
    : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class UpdateSalaryPaymentCommandHandler : IRequestHandler<UpdateSalaryPaymentCommand>
{
    private readonly IAppDbContext _db;
    public UpdateSalaryPaymentCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateSalaryPaymentCommand req, CancellationToken ct)
    {
        var e = await _db.SalaryPayments.FindAsync(new object?[] { req.Id }, ct)
            ?? throw new KeyNotFoundException("السجل غير موجود.");
        // The command has no CycleId, so the payment keeps its stored cycle; only these three
        // fields change.
        e.EmployeeId = req.EmployeeId;
        e.Amount = req.Amount;
        e.Date = req.Date;
        // The entity is tracked from FindAsync, so this save writes the changes without an Update
        // call.
        await _db.SaveChangesAsync(ct);
    }
}
