/*
 * Overwrites an existing expense with the command's category, amount, date and notes. It throws
 * KeyNotFoundException when the id matches no expense.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record UpdateExpenseCommand(Guid Id, Guid CategoryId, decimal Amount, DateOnly Date, string? Notes)
    : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class UpdateExpenseCommandHandler : IRequestHandler<UpdateExpenseCommand>
{
    private readonly IAppDbContext _db;
    public UpdateExpenseCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateExpenseCommand req, CancellationToken ct)
    {
        var e = await _db.Expenses.FindAsync(new object?[] { req.Id }, ct)
            ?? throw new KeyNotFoundException("السجل غير موجود.");
        // Every field is replaced, so a null Notes clears any stored notes instead of keeping
        // them.
        e.CategoryId = req.CategoryId;
        e.Amount = req.Amount;
        e.Date = req.Date;
        e.Notes = req.Notes;
        // FindAsync returns a tracked entity, so SaveChangesAsync writes the changed properties
        // without an Update call.
        await _db.SaveChangesAsync(ct);
    }
}
