/*
 * Builds a fuel movement report for one station by running three separate queries for purchases,
 * closed pump-meter sessions and free-liter allowances. Each query is narrowed by the same
 * optional fuel type and inclusive date range. The three lists are then merged in memory and
 * sorted by date into the report rows, and each list is also summed into the totals.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Reports;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

public class GetTankMovementReportQueryHandler(IAppDbContext db) : IRequestHandler<GetTankMovementReportQuery, TankMovementReportDto>
{
    public async Task<TankMovementReportDto> Handle(GetTankMovementReportQuery req, CancellationToken ct)
    {
        // FirstAsync throws when no station has this id, so an unknown station fails the request
        // instead of returning an empty report.
        var station = await db.Stations.FirstAsync(s => s.Id == req.StationId, ct);

        var purchasesQ = db.FuelPurchases.Where(p => p.Tank.StationId == req.StationId);
        if (req.FuelTypeId.HasValue) purchasesQ = purchasesQ.Where(p => p.FuelTypeId == req.FuelTypeId.Value);
        if (req.From.HasValue) purchasesQ = purchasesQ.Where(p => p.Date >= req.From.Value);
        if (req.To.HasValue)   purchasesQ = purchasesQ.Where(p => p.Date <= req.To.Value);
        var purchases = await purchasesQ
            .Select(p => new TankMovementRow(TankMovementType.Purchase, "شراء", p.Date, p.FuelType.Name, p.ReceivedQty, $"{p.UnitCost:N3} د.ع/ل"))
            .ToListAsync(ct);

        var salesQ = db.PumpReadings.Where(r => r.Pump.Tank.StationId == req.StationId && r.ClosingDate != null);
        if (req.FuelTypeId.HasValue) salesQ = salesQ.Where(r => r.Pump.Tank.FuelTypeId == req.FuelTypeId.Value);
        // Sales are dated and filtered by opening date, so a session opened inside the range but
        // closed after To still counts in full.
        if (req.From.HasValue) salesQ = salesQ.Where(r => r.OpeningDate >= req.From.Value);
        if (req.To.HasValue)   salesQ = salesQ.Where(r => r.OpeningDate <= req.To.Value);
        // Sold litres are the meter difference of closed sessions, for example closing 1250.5 minus
        // opening 1000 gives 250.5; a session still open has sold nothing yet.
        var sales = await salesQ
            .Select(r => new TankMovementRow(
                TankMovementType.Sale, "بيع",
                r.OpeningDate,
                r.Pump.Tank.FuelType.Name,
                r.Closing - r.Opening,
                $"عداد {r.Pump.Code}"))
            .ToListAsync(ct);

        // Free rows take the cycle's start date as their row date, and the period filters on it.
        var freeQ = db.FreeLiters.Where(f => f.Cycle.StationId == req.StationId);
        if (req.FuelTypeId.HasValue) freeQ = freeQ.Where(f => f.FuelTypeId == req.FuelTypeId.Value);
        if (req.From.HasValue) freeQ = freeQ.Where(f => f.Cycle.StartDate >= req.From.Value);
        if (req.To.HasValue)   freeQ = freeQ.Where(f => f.Cycle.StartDate <= req.To.Value);
        var free = await freeQ
            .Select(f => new TankMovementRow(TankMovementType.Free, "مجاني", f.Cycle.StartDate, f.FuelType.Name, f.Liters, f.Reason))
            .ToListAsync(ct);

        // LINQ to Objects OrderBy is stable, so rows with equal dates keep the purchases, sales,
        // free order of the concatenation.
        var rows = purchases.Concat(sales).Concat(free).OrderBy(r => r.Date).ToList();

        var totalIn   = purchases.Sum(r => r.Liters);
        var totalOut  = sales.Sum(r => r.Liters);
        var totalFree = free.Sum(r => r.Liters);
        // Free litres are reported in their own total but left out of net; for example, in 1000,
        // out 600 and free 50 give a net of 400.
        var net       = totalIn - totalOut;

        return new TankMovementReportDto(
            new StationHeaderDto(station.Name, station.Currency),
            rows,
            new TankMovementSummary(totalIn, totalOut, totalFree, net));
    }
}
