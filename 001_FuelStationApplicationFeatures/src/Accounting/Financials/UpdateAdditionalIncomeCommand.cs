/*
 * Overwrites the source, amount and date of an existing additional-income entry found by Id. The
 * command has no CycleId, so the cycle is left unchanged.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record UpdateAdditionalIncomeCommand(
    Guid Id, string Source, decimal Amount, DateOnly Date) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class UpdateAdditionalIncomeCommandHandler(IAppDbContext db) : IRequestHandler<UpdateAdditionalIncomeCommand>
{
    public async Task Handle(UpdateAdditionalIncomeCommand req, CancellationToken ct)
    {
        // An unknown Id throws before any field is changed.
        var e = await db.AdditionalIncomes.FindAsync([req.Id], ct) ?? throw new KeyNotFoundException("السجل غير موجود.");
            
        e.Source = req.Source;
        e.Amount = req.Amount;
        e.Date = req.Date;
        // No Update call is made; the save depends on the context tracking changes to the entity
        // that FindAsync loaded.
        await db.SaveChangesAsync(ct);
    }
}
