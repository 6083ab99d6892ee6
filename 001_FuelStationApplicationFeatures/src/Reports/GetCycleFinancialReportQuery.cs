using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

// ============================================
// 📊 Full financial report for one closed cycle (print-friendly DTO).

/// <summary>
/// Retrieves the comprehensive financial report for a specific accounting cycle.
/// </summary>
/// <param name="CycleId">The unique identifier of the accounting cycle</param>
public record GetCycleFinancialReportQuery(Guid CycleId) : IRequest<CycleFinancialReportDto>;

/// <summary>
/// Read model over the data persisted when the cycle was closed
/// (profit row + partner distributions).
/// </summary>
public class GetCycleFinancialReportQueryHandler : IRequestHandler<GetCycleFinancialReportQuery, CycleFinancialReportDto>
{
    private readonly IAppDbContext _db;
    public GetCycleFinancialReportQueryHandler(IAppDbContext db) { _db = db; }

    public async Task<CycleFinancialReportDto> Handle(GetCycleFinancialReportQuery req, CancellationToken ct)
    {
        // FirstAsync throws when no cycle has this id, so an unknown id fails before the profit
        // check below.
        var cycle = await _db.AccountingCycles
            .Include(c => c.Station)
            .Include(c => c.PumpReadings)
                .ThenInclude(r => r.Pump).ThenInclude(p => p.Tank)
            .Include(c => c.FuelPrices)
            .Include(c => c.FreeLiters)
            .FirstAsync(c => c.Id == req.CycleId, ct);

        // Snapshot-only. A cycle that was never closed has no profit row.
        var profit = await _db.CycleProfits.FirstOrDefaultAsync(p => p.CycleId == req.CycleId, ct)
            ?? throw new InvalidOperationException("لا توجد بيانات ربح لهذه الدورة (الدورة مفتوحة؟).");

        // Stored rows of the partner split, largest amount first.
        var partners = (await _db.PartnerDistributions
                .Where(d => d.CycleId == req.CycleId)
                .Select(d => new PartnerDistRow(d.PartnerNameSnapshot, d.Percent, d.Amount))
                .ToListAsync(ct))
            .OrderByDescending(d => d.Amount)
            .ToList();

        var grossRevenue = profit.FuelRevenue + profit.ExtraIncome;
        var totalCosts = profit.Expenses + profit.Salaries + profit.Advances + profit.FuelPurchasesCost;
        // An open-ended cycle falls back to the closing date of its profit row.
        var endDate = cycle.EndDate ?? DateOnly.FromDateTime(profit.ClosedAt);

        // Cycle purchase qty and delivery shortage (ordered minus received), as the DTO names them.
        var purchaseRows = await _db.FuelPurchases.Where(p => p.CycleId == cycle.Id)
            .Select(p => new { p.FuelTypeId, p.Qty, p.ReceivedQty, p.UnitCost })
            .ToListAsync(ct);
        var totalPurchased = purchaseRows.Sum(p => p.Qty);
        var totalShortage = purchaseRows.Sum(p => p.Qty - p.ReceivedQty);

        // Ordering by name fixes the print order of the per-grade rows.
        var fuelTypes = await _db.FuelTypes.OrderBy(f => f.Name).ToListAsync(ct);
        var rows = new List<FuelTypeFinancialRow>();
        foreach (var ft in fuelTypes)
        {
            // Liters dispensed are meter differences (closing minus opening), summed over every
            // pump whose tank holds this grade.
            var dispensed = cycle.PumpReadings.Where(r => r.Pump.Tank.FuelTypeId == ft.Id).Sum(r => r.Closing - r.Opening);
            var free = cycle.FreeLiters.Where(f => f.FuelTypeId == ft.Id).Sum(f => f.Liters);
            // Free liters above the dispensed amount clamp sold to zero rather than going
            // negative.
            var sold = Math.Max(0, dispensed - free);
            // A grade with no price row in this cycle sells at zero, so its revenue and margin
            // show only the purchase cost.
            var sellPrice = cycle.FuelPrices.FirstOrDefault(p => p.FuelTypeId == ft.Id)?.SellPrice ?? 0m;
            // This is recomputed from readings and need not equal the stored profit.FuelRevenue
            // shown in the totals.
            var revenue = sold * sellPrice; // liters × price at close

            var typePurchases = purchaseRows.Where(p => p.FuelTypeId == ft.Id).ToList();
            var purchasedQty = typePurchases.Sum(p => p.Qty);
            var shortageQty = typePurchases.Sum(p => p.Qty - p.ReceivedQty);
            var purchaseCost = typePurchases.Sum(p => p.Qty * p.UnitCost);
            // Quantity-weighted average, e.g. 1000 L at 2.00 plus 500 L at 2.30 gives 3150 / 1500
            // = 2.10; zero when nothing was bought, avoiding division by zero.
            var avgUnitCost = purchasedQty > 0 ? purchaseCost / purchasedQty : 0m;

            // Grades with no dispensing, free liters or purchases are left out of the report.
            if (dispensed > 0 || free > 0 || sold > 0 || purchasedQty > 0)
            {
                rows.Add(new FuelTypeFinancialRow(
                    ft.Name, purchasedQty, shortageQty, avgUnitCost, dispensed, free, sold, sellPrice,
                    revenue, purchaseCost, revenue - purchaseCost));
            }
        }

        return new CycleFinancialReportDto(
            new StationHeaderDto(cycle.Station.Name, cycle.Station.Currency),
            cycle.Id, cycle.StartDate, endDate, cycle.Type,
            profit.TotalDistributedLiters, profit.TotalSoldLiters,
            profit.FuelRevenue, profit.ExtraIncome, grossRevenue,
            profit.Expenses, profit.Salaries, profit.Advances, profit.FuelPurchasesCost,
            profit.FuelShortageCost, totalCosts,
            profit.CarryForwardIn, profit.NetProfit, profit.CarryForwardOut,
            profit.DistributableProfit, profit.ClosedAt, partners, totalPurchased, totalShortage, rows);
    }
}
