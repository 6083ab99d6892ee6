/*
 * Deletes one expense by its key. An unknown Id throws KeyNotFoundException, and the context is
 * never saved.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record DeleteExpenseCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class DeleteExpenseCommandHandler(IAppDbContext db) : IRequestHandler<DeleteExpenseCommand>
{
    public async Task Handle(DeleteExpenseCommand req, CancellationToken ct)
    {
        var e = await db.Expenses.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("السجل غير موجود.");
        // Remove only marks the entity; the row is deleted when SaveChangesAsync runs.
        db.Expenses.Remove(e);
        await db.SaveChangesAsync(ct);
    }
}
