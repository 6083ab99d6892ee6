using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Cycles;

public class CloseCycleCommandValidator : AbstractValidator<CloseCycleCommand>
{
    public CloseCycleCommandValidator(IAppDbContext db)
    {
        // WHY: cannot close an already-closed cycle.
        RuleFor(x => x.CycleId)
            .MustAsync(async (id, ct) =>
                await db.AccountingCycles.AnyAsync(c => c.Id == id && c.Status == CycleStatus.Open, ct))
            .WithMessage("الدورة غير موجودة أو مغلقة بالفعل.");

        // WHY: a dangling cycle means pump readings have no boundary — the next
        // cycle would inherit an open-ended reading. Staff must close all open
        // pump sessions (record the closing reading) before the cycle can end.
        RuleFor(x => x.CycleId)
            .MustAsync(async (id, ct) =>
                !await db.PumpReadings.AnyAsync(r => r.CycleId == id && r.ClosingDate == null, ct))
            .WithMessage("توجد جلسة عدّاد مفتوحة (بلا قراءة إغلاق) ضمن هذه الدورة. أغلق جميع الجلسات المفتوحة من صفحة قراءات العدّادات قبل إغلاق الدورة.");

        // WHY: if any fuel was actually sold this cycle, a price must have been entered —
        // otherwise the cycle's fuel revenue would be recorded as zero.
        RuleFor(x => x.CycleId)
            .MustAsync(async (id, ct) =>
            {
                var cycle = await db.AccountingCycles
                    .Include(c => c.PumpReadings).ThenInclude(r => r.Pump).ThenInclude(p => p.Tank)
                    .Include(c => c.FuelPrices)
                    .Include(c => c.FreeLiters)
                    .FirstOrDefaultAsync(c => c.Id == id, ct);
                // A missing cycle passes here because the first rule already reports it.
                if (cycle is null) return true;

                var fuelTypes = await db.FuelTypes.ToListAsync(ct);
                foreach (var ft in fuelTypes)
                {
                    decimal distributed = cycle.PumpReadings.Where(r => r.Pump.Tank.FuelTypeId == ft.Id).Sum(r => r.Closing - r.Opening);
                    decimal free = cycle.FreeLiters.Where(f => f.FuelTypeId == ft.Id).Sum(f => f.Liters);
                    // Free liters are taken from pumped liters per fuel type and clamped at zero,
                    // so free liters above pumped liters never yield negative sales.
                    decimal sold = Math.Max(0, distributed - free);
                    decimal priceForFt = cycle.FuelPrices.FirstOrDefault(p => p.FuelTypeId == ft.Id)?.SellPrice ?? 0;
                    // Fails only when liters were actually sold without a positive price; an
                    // unpriced fuel type with no sales does not block closing.
                    if (sold > 0 && priceForFt <= 0) return false;
                }
                return true;
            })
            .WithMessage("لم يتم تحديد سعر بيع لبعض أنواع الوقود التي بيعت خلال هذه الدورة. حدّد الأسعار من صفحة أسعار الوقود قبل إغلاق الدورة.");
    }
}

public class CloseCycleCommandHandler : IRequestHandler<CloseCycleCommand, Guid>
{
    private readonly IAppDbContext _db;
    public CloseCycleCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(CloseCycleCommand req, CancellationToken ct)
    {
        var cycle = await _db.AccountingCycles
            .Include(c => c.PumpReadings).ThenInclude(r => r.Pump).ThenInclude(p => p.Tank)
            .Include(c => c.FuelPrices)
            .Include(c => c.FreeLiters)
            .Include(c => c.AdditionalIncomes).Include(c => c.Expenses).Include(c => c.SalaryPayments).Include(c => c.Purchases)
            .FirstAsync(c => c.Id == req.CycleId, ct);

        // The close date is the server's local date, used for the advance window, share selection
        // and the cycle's EndDate.
        var closingDate = DateOnly.FromDateTime(DateTime.Today);
        var station = await _db.Stations.FirstAsync(s => s.Id == cycle.StationId, ct);
        bool deductAdvances = station.DeductAdvancesFromProfit;

        var fuelTypes = await _db.FuelTypes.ToListAsync(ct);
        decimal totalDistributed = 0, totalSold = 0, fuelRevenue = 0;
        foreach (var ft in fuelTypes)
        {
            decimal distributed = cycle.PumpReadings.Where(r => r.Pump.Tank.FuelTypeId == ft.Id).Sum(r => r.Closing - r.Opening);
            decimal free = cycle.FreeLiters.Where(f => f.FuelTypeId == ft.Id).Sum(f => f.Liters);
            // Same sold-liters formula as the validator, so the price check and revenue use
            // identical quantities.
            decimal sold = Math.Max(0, distributed - free);
            var price = cycle.FuelPrices.FirstOrDefault(p => p.FuelTypeId == ft.Id);

            totalDistributed += distributed;
            totalSold += sold;
            // A missing price counts as zero; the validator has already rejected sold fuel without
            // a price.
            fuelRevenue += sold * (price?.SellPrice ?? 0);
        }

        decimal extraIncome = cycle.AdditionalIncomes.Sum(x => x.Amount);
        decimal expenses = cycle.Expenses.Sum(x => x.Amount);
        decimal salaries = cycle.SalaryPayments.Sum(x => x.Amount);
        // Gated by the per-station DeductAdvancesFromProfit flag.
        decimal advances = deductAdvances
            ? await _db.EmployeeAdvances.Where(a => !a.Settled && a.Date >= cycle.StartDate && a.Date <= closingDate).SumAsync(a => a.Amount, ct)
            : 0m;
        // WHY: the fuel invoice cost is charged to the cycle, so receiving a fuel truck
        // does not inflate this cycle's profit.
        decimal fuelPurchasesCost = cycle.Purchases.Sum(p => p.Qty * p.UnitCost);
        // WHY: tank shortage at the truck receipt — the loss of that liters not delivered at unit cost.
        decimal fuelShortageCost = cycle.Purchases.Sum(p => (p.Qty - p.ReceivedQty) * p.UnitCost);

        // The previous balance comes from the latest closed cycle of the same station that ended
        // on or before this cycle's start (of two that ended the same day, the one closed last);
        // with none found it is zero, and only a negative remainder is ever stored in CarryForwardOut.
        decimal carryForwardIn =
            (await _db.CycleProfits.Where(p => p.Cycle.StationId == cycle.StationId && p.Cycle.Status == CycleStatus.Closed && p.Cycle.EndDate <= cycle.StartDate)
                .OrderByDescending(p => p.Cycle.EndDate).ThenByDescending(p => p.ClosedAt).FirstOrDefaultAsync(ct))?.CarryForwardOut ?? 0m;

        // FuelShortageCost is recorded but not subtracted here, since fuelPurchasesCost already
        // charges the full invoiced quantity, shortage included.
        decimal net = fuelRevenue + extraIncome - expenses - salaries - advances - fuelPurchasesCost + carryForwardIn;
        // A loss is carried into the next cycle rather than distributed, e.g. net -500 gives
        // CarryForwardOut -500 and DistributableProfit 0.
        decimal carryForwardOut = net < 0 ? net : 0m;
        decimal distributable = net > 0 ? net : 0m;

        var profit = new CycleProfit
        {
            CycleId = cycle.Id,
            TotalDistributedLiters = totalDistributed,
            TotalSoldLiters = totalSold,
            FuelRevenue = fuelRevenue,
            ExtraIncome = extraIncome,
            Expenses = expenses,
            Salaries = salaries,
            Advances = advances,
            FuelPurchasesCost = fuelPurchasesCost,
            FuelShortageCost = fuelShortageCost,
            CarryForwardIn = carryForwardIn,
            NetProfit = net,
            CarryForwardOut = carryForwardOut,
            DistributableProfit = distributable,
            ClosedAt = DateTime.UtcNow
        };
        _db.CycleProfits.Add(profit);

        if (distributable > 0)
        {
            var partners = await _db.Partners.Include(p => p.Shares).ToListAsync(ct);
            foreach (var p in partners)
            {
                // Among shares that overlap this cycle, the one with the latest FromDate wins, so
                // a share change mid-cycle applies to the whole cycle.
                var share = p.Shares.Where(s => s.FromDate <= closingDate && (s.ToDate == null || s.ToDate >= cycle.StartDate))
                    .OrderByDescending(s => s.FromDate).FirstOrDefault();
                // Partners without an active positive share get no distribution row.
                if (share is null || share.Percent <= 0) continue;

                _db.PartnerDistributions.Add(new PartnerDistribution
                {
                    CycleId   = cycle.Id,
                    PartnerId = p.Id,
                    PartnerNameSnapshot = p.Name,
                    Percent   = share.Percent,
                    Amount    = Math.Round(distributable * share.Percent / 100m, 0)
                });
            }
        }

        // Status and EndDate change in the same SaveChangesAsync as the profit and distribution
        // rows, so they are stored together.
        cycle.Status = CycleStatus.Closed;
        cycle.EndDate = closingDate;
        await _db.SaveChangesAsync(ct);
        return profit.Id;
    }
}
