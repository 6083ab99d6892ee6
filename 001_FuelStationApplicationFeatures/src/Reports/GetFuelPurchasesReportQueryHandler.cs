/*
 * Builds a station's fuel purchase report: one row per purchase from the station's tanks, newest
 * first, plus per-fuel-type subtotals and grand totals summed from those same rows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Reports;

public class GetFuelPurchasesReportQueryHandler : IRequestHandler<GetFuelPurchasesReportQuery, FuelPurchasesReportDto>
{
    private readonly IAppDbContext _db;

    public GetFuelPurchasesReportQueryHandler(IAppDbContext db)
    {
        _db = db;
    }

    public async Task<FuelPurchasesReportDto> Handle(GetFuelPurchasesReportQuery req, CancellationToken ct)
    {
    // FirstAsync throws when no station matches, so an unknown id fails before any purchases are
    // queried.
    var station = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);

    // Shortage is ordered minus received quantity, priced at unit cost, while total cost uses the
    // ordered quantity; e.g. Qty 1000, received 980, cost 2 gives shortage 20, shortage cost 40,
    // total 2000.
    var rows = await _db.FuelPurchases
        .Where(p => p.Tank!.StationId == req.StationId)
        .OrderByDescending(p => p.Date)
        .Select(p => new FuelPurchaseReportRow(
            p.Date,
            p.FuelType!.Name,
            p.Qty,
            p.ReceivedQty,
            p.Qty - p.ReceivedQty,
            (p.Qty - p.ReceivedQty) * p.UnitCost,
            p.UnitCost,
            p.Qty * p.UnitCost))
        .ToListAsync(ct);

    // Grouping runs in memory on the loaded rows and sorts by fuel type name.
    var byType = rows
        .GroupBy(r => r.FuelTypeName)
        .OrderBy(g => g.Key)
        .Select(g => new FuelPurchaseTypeSummaryRow(
            g.Key,
            g.Sum(r => r.Qty),
            g.Sum(r => r.ReceivedQty),
            g.Sum(r => r.TotalCost)))
        .ToList();

    return new FuelPurchasesReportDto(
        new StationHeaderDto(station.Name, station.Currency),
        rows,
        rows.Sum(r => r.Qty),
        rows.Sum(r => r.TotalCost),
        rows.Sum(r => r.ShortageQty),
        rows.Sum(r => r.ShortageCost),
        byType);
    }
}
