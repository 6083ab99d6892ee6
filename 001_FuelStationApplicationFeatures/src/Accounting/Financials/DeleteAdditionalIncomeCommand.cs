/*
 * Deletes one additional-income entry by its key and throws KeyNotFoundException when no entry
 * matches.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record DeleteAdditionalIncomeCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class DeleteAdditionalIncomeCommandHandler(IAppDbContext db) : IRequestHandler<DeleteAdditionalIncomeCommand>
{
    public async Task Handle(DeleteAdditionalIncomeCommand req, CancellationToken ct)
    {
        // FindAsync takes the key as an array. A null result throws before Remove, so nothing is
        // saved for an unknown Id.
        var e = await db.AdditionalIncomes.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("السجل غير موجود.");
        db.AdditionalIncomes.Remove(e);
        await db.SaveChangesAsync(ct);
    }
}
