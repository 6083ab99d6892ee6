/*
 * Builds a per-cycle fuel consumption report for one station over a date range. Closed accounting
 * cycles are loaded with their pump readings, prices and free litres. Each cycle is broken down by
 * fuel type, and grand totals are accumulated across all cycles.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

public class GetFuelConsumptionReportQueryHandler : IRequestHandler<GetFuelConsumptionReportQuery, FuelConsumptionReportDto>
{
    private readonly IAppDbContext _db;
    public GetFuelConsumptionReportQueryHandler(IAppDbContext db) => _db = db;

    public async Task<FuelConsumptionReportDto> Handle(GetFuelConsumptionReportQuery req, CancellationToken ct)
    {
        // FirstAsync throws if no station has the requested id, so an unknown station fails the
        // whole query.
        var station   = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);
        var fuelTypes = await _db.FuelTypes.OrderBy(f => f.Name).ToListAsync(ct);

        // The Tank include is required because fuel type is matched through each reading's pump
        // tank. A cycle without an end date passes the upper date bound.
        var cycles = await _db.AccountingCycles
            .Include(c => c.PumpReadings).ThenInclude(r => r.Pump).ThenInclude(p => p.Tank)
            .Include(c => c.FuelPrices).Include(c => c.FreeLiters)
            .Include(c => c.Profit)
            .Where(c => c.StationId == req.StationId && c.Status == CycleStatus.Closed
                      && c.StartDate >= req.From && (c.EndDate == null || c.EndDate <= req.To))
            .OrderBy(c => c.StartDate).ToListAsync(ct);

        // Grand totals span every cycle and fuel type, summed as each type row is produced.
        decimal totalDistributed = 0, totalSold = 0, totalRev = 0;
        var rows = new List<FuelCycleRow>();

        foreach (var c in cycles)
        {
            var byType = new List<FuelTypeRow>();
            decimal cycleRev = 0;
            foreach (var ft in fuelTypes)
            {
                // Litres distributed are meter movement (Closing minus Opening) summed over every reading
                // in the cycle whose pump draws from a tank of this fuel type.
                var distributed = c.PumpReadings.Where(r => r.Pump.Tank.FuelTypeId == ft.Id).Sum(r => r.Closing - r.Opening);
                var free     = c.FreeLiters.Where(f => f.FuelTypeId == ft.Id).Sum(f => f.Liters);
                // Sold is floored at zero, so giving away more than was distributed yields 0 rather than a
                // negative figure: distributed 100, free 120 gives sold 0.
                var sold     = Math.Max(0, distributed - free);
                // A fuel type with no price in the cycle is priced at 0, so its litres still count
                // but its revenue is 0.
                var price    = c.FuelPrices.FirstOrDefault(p => p.FuelTypeId == ft.Id)?.SellPrice ?? 0m;
                var revenue  = sold * price;
                // Fuel types with no activity in the cycle are left out of both the rows and the
                // totals.
                if (distributed == 0 && free == 0 && sold == 0) continue;
                byType.Add(new(ft.Name, distributed, free, sold, price, revenue));
                cycleRev    += revenue;
                totalDistributed += distributed; totalSold += sold; totalRev += revenue;
            }
            // A cycle row is added even when no fuel type had activity. A missing end date is
            // shown as today's date.
            rows.Add(new(c.StartDate, c.EndDate ?? DateOnly.FromDateTime(DateTime.Today), byType, cycleRev));
        }

        return new FuelConsumptionReportDto(
            new StationHeaderDto(station.Name, station.Currency),
            req.From, req.To, rows, totalDistributed, totalSold, totalRev);
    }
}
