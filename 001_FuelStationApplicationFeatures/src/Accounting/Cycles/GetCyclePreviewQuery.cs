using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Cycles;

/// <summary>
/// يحسب صافي ربح دورة قائمة (بلا تسكير) ليُعرض قبل التسكير.
/// صافي الربح يشمل كل إضافة مُقيّدة، وتُعدّ المصاريف والرواتب ومشتريات المحروقات
/// (والسلف غير المسوّاة إن كان خصمها مُفعّلاً) تكاليف.
/// The result is non-nullable, unlike the result of GetCycleProfitQuery.
/// </summary>
public sealed record GetCyclePreviewQuery(Guid CycleId) : IRequest<CycleProfitPreviewDto>;

/// <summary>
/// Builds a read-only profit preview for one cycle; nothing is written, so it can run before
/// closing and be repeated.
/// </summary>
public class GetCyclePreviewQueryHandler : IRequestHandler<GetCyclePreviewQuery, CycleProfitPreviewDto>
{
    private readonly IAppDbContext _db;

    public GetCyclePreviewQueryHandler(IAppDbContext db)
    {
        _db = db;
    }

    public async Task<CycleProfitPreviewDto> Handle(GetCyclePreviewQuery req, CancellationToken ct)
    {
        var cycle = await _db.AccountingCycles
            .Include(c => c.FuelPrices)
            .Include(c => c.PumpReadings)
                .ThenInclude(r => r.Pump)
                    .ThenInclude(p => p.Tank)
            .Include(c => c.FreeLiters)
            .Include(c => c.AdditionalIncomes)
            .Include(c => c.Expenses)
            .Include(c => c.SalaryPayments)
            .Include(c => c.Purchases)
            .FirstOrDefaultAsync(c => c.Id == req.CycleId, ct)
            ?? throw new InvalidOperationException("الدورة غير موجودة.");

        // نفس التاريخ الذي ستُسكّر عليه الدورة فعلاً (شرط تسوية السلفة "خلال بداية الدورة حتى التسكير").
        var closingDate = DateOnly.FromDateTime(DateTime.Today);

        // إذا كان "خصم السلف من الأرباح" مُفعّلاً، تُضاف سلف الموظفين غير المسوّاة إلى التكاليف.
        var deductAdvances = (await _db.Stations.FirstAsync(s => s.Id == cycle.StationId, ct))
            .DeductAdvancesFromProfit;

        // ملخص المبيعات/التوزيع حسب نوع الوقود للعرض.
        var fuelTypes = await _db.FuelTypes.OrderBy(f => f.Name).ToListAsync(ct);
        var fuelBreakdown = new List<FuelTypeBreakdownRow>();
        // Liters and money are summed across fuel types in one pass so the totals always match the
        // per-type rows.
        decimal totalDistributed = 0, totalSold = 0, totalFree = 0, fuelRevenue = 0;
        foreach (var ft in fuelTypes)
        {
            // Each closed reading adds Closing minus Opening, e.g. 1500 - 1200 = 300 liters; an open
            // one (Closing 0) adds nothing.
            var dist = cycle.PumpReadings
                .Where(r => r.Pump.Tank.FuelTypeId == ft.Id && r.Closing > 0)
                .Sum(r => r.Closing - r.Opening);
            var free = cycle.FreeLiters.Where(f => f.FuelTypeId == ft.Id).Sum(f => f.Liters);
            // Free liters above the distributed amount never give negative sales: 300 distributed
            // with 350 free gives 0 sold, not -50.
            var sold = Math.Max(0, dist - free);
            // A fuel type with no price in this cycle is valued at 0, so its sold liters add
            // nothing to revenue.
            var price = cycle.FuelPrices.FirstOrDefault(p => p.FuelTypeId == ft.Id)?.SellPrice ?? 0;
            var revenue = sold * price;

            totalDistributed += dist;
            totalSold += sold;
            totalFree += free;
            fuelRevenue += revenue;

            var costOfThisType = cycle.Purchases.Where(p => p.FuelTypeId == ft.Id).Sum(p => p.Qty * p.UnitCost);
            var profitOfThisType = revenue - costOfThisType;
            // Rows are kept only for types with activity, so unused fuel types stay out of the
            // breakdown.
            if (dist > 0 || free > 0 || sold > 0 || costOfThisType > 0)
                fuelBreakdown.Add(new FuelTypeBreakdownRow(ft.Name, dist, free, sold, price, revenue, costOfThisType, profitOfThisType));
        }

        var extraIncome = cycle.AdditionalIncomes.Sum(x => x.Amount);
        var expenses = cycle.Expenses.Sum(x => x.Amount);
        var salaries = cycle.SalaryPayments.Sum(x => x.Amount);
        // Only unsettled advances dated from the cycle start up to today count, and only when the
        // station setting is on.
        var advances = deductAdvances
            ? await _db.EmployeeAdvances
                .Where(a => !a.Settled && a.Date >= cycle.StartDate && a.Date <= closingDate)
                .SumAsync(a => a.Amount, ct)
            : 0m;
        var fuelPurchasesCost = cycle.Purchases.Sum(p => p.Qty * p.UnitCost);
        // Shortage is shown but not added to totalCosts: purchases already cost the full ordered
        // Qty, e.g. (1000 - 980) * 2 = 40.
        var fuelShortageCost = cycle.Purchases.Sum(p => (p.Qty - p.ReceivedQty) * p.UnitCost);

        // Takes the latest closed cycle of the same station that ended on or before this one
        // started (of two that ended the same day, the one closed last); none gives a
        // carry-forward of 0.
        var previousProfit = await _db.CycleProfits
            .Where(p => p.Cycle.StationId == cycle.StationId
                     && p.Cycle.Status == Domain.Enums.CycleStatus.Closed
                     && p.Cycle.EndDate <= cycle.StartDate)
            .OrderByDescending(p => p.Cycle.EndDate).ThenByDescending(p => p.ClosedAt)
            .FirstOrDefaultAsync(ct);
        var carryForwardIn = previousProfit?.CarryForwardOut ?? 0m;

        var totalCosts = expenses + salaries + advances + fuelPurchasesCost;
        var grossProfit = fuelRevenue + extraIncome - totalCosts;
        var netProfit = grossProfit + carryForwardIn;
        // A loss carries forward as a negative amount while nothing is distributed; a profit is
        // distributed and carries nothing, e.g. net -500 gives carryOut -500, distributable 0.
        var carryOut = netProfit < 0 ? netProfit : 0m;
        var distributable = netProfit > 0 ? netProfit : 0m;

        var partners = (await _db.Partners.Include(p => p.Shares).ToListAsync(ct))
            .Select(p =>
            {
                // The latest share starting by today and not ending before the cycle start wins; a
                // partner with none gets 0 and is dropped.
                var share = p.Shares
                    .Where(s => s.FromDate <= closingDate && (s.ToDate == null || s.ToDate >= cycle.StartDate))
                    .OrderByDescending(s => s.FromDate)
                    .FirstOrDefault();
                // Amounts are rounded to whole units, so their sum can differ slightly from
                // distributable.
                return (Partner: p, Percent: share?.Percent ?? 0m);
            })
            .Where(x => x.Percent > 0)
            .Select(x => new PartnerSharePreviewDto(
                x.Partner.Id, x.Partner.Name, x.Percent,
                Math.Round(distributable * x.Percent / 100m, 0)))
            .ToList();

        return new CycleProfitPreviewDto(
            req.CycleId, totalDistributed, totalSold, fuelRevenue,
            extraIncome, expenses, salaries, advances, fuelPurchasesCost, fuelShortageCost,
            carryForwardIn, grossProfit, netProfit, carryOut, distributable,
            fuelBreakdown, partners, totalCosts, totalFree);
    }
}
