/*
 * Looks up the saved profit figures of one cycle by its cycle id and copies them field by field
 * into a read-only DTO. When no row exists for that cycle, the handler returns null instead of
 * throwing, so callers must handle that case.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Cycles;

public record GetCycleProfitQuery(Guid CycleId) : IRequest<CycleProfitDto?>;

public record CycleProfitDto(
    Guid Id, Guid CycleId,
    decimal TotalDistributedLiters,
    decimal TotalSoldLiters,
    decimal FuelRevenue,
    decimal ExtraIncome,
    decimal Expenses,
    decimal Salaries,
    decimal Advances,
    decimal FuelPurchasesCost,
    decimal FuelShortageCost,
    decimal CarryForwardIn,
    decimal NetProfit,
    decimal CarryForwardOut,
    decimal DistributableProfit,
    DateTime ClosedAt);

public class GetCycleProfitQueryHandler
    : IRequestHandler<GetCycleProfitQuery, CycleProfitDto?>
{
    private readonly IAppDbContext _db;

    public GetCycleProfitQueryHandler(IAppDbContext db) => _db = db;

    public async Task<CycleProfitDto?> Handle(
        GetCycleProfitQuery req, CancellationToken ct)
    {
        // No ordering is applied, so if more than one row had the same CycleId, the first row the
        // database returns would be used.
        var p = await _db.CycleProfits
            .FirstOrDefaultAsync(x => x.CycleId == req.CycleId, ct);

        if (p is null) return null;

        // Values are passed in the record's positional order. The DTO has no gross profit, partner
        // shares or per-fuel breakdown.
        return new CycleProfitDto(
            p.Id, p.CycleId,
            p.TotalDistributedLiters,
            p.TotalSoldLiters,
            p.FuelRevenue,
            p.ExtraIncome,
            p.Expenses,
            p.Salaries,
            p.Advances,
            p.FuelPurchasesCost,
            p.FuelShortageCost,
            p.CarryForwardIn,
            p.NetProfit,
            p.CarryForwardOut,
            p.DistributableProfit,
            p.ClosedAt);
    }
}
