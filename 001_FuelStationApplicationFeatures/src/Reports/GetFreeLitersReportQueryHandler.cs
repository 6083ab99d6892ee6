/*
 * Builds the free-liters report for one station over a date range. It loads the station header,
 * filters free-liter records by their cycle's station and start date, and can also filter by fuel
 * type. The rows are ordered by cycle start, and the liters and lump-value totals are summed in
 * memory.
 */
using FuelStation.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace FuelStation.Application.Features.Reports;

// ---------- handler ----------
public class GetFreeLitersReportQueryHandler : IRequestHandler<GetFreeLitersReportQuery, FreeLitersReportDto>
{
    private readonly IAppDbContext _db;
    public GetFreeLitersReportQueryHandler(IAppDbContext db) => _db = db;

    public async Task<FreeLitersReportDto> Handle(GetFreeLitersReportQuery req, CancellationToken ct)
    {
        // FirstAsync throws when the station Id does not exist, so an unknown station fails the
        // request rather than producing an empty report.
        var station = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);

        // Both bounds are inclusive and apply only to the cycle's StartDate, so a cycle that
        // starts on To is included even if it ends later.
        var query = _db.FreeLiters
            .Where(f => f.Cycle.StationId == req.StationId
                        && f.Cycle.StartDate >= req.From && f.Cycle.StartDate <= req.To);

        if (req.FuelTypeId.HasValue)
            query = query.Where(f => f.FuelTypeId == req.FuelTypeId.Value);

        var rows = await query
            .OrderBy(f => f.Cycle.StartDate)
            .Select(f => new FreeLitersReportRow(
                f.Cycle.StartDate,
                f.Cycle.EndDate,
                f.FuelType.Name,
                f.Liters,
                f.LumpValue,
                f.Reason))
            .ToListAsync(ct);

        // The totals are summed over the fetched rows, so an empty result gives zero for both.
        return new FreeLitersReportDto(
            new StationHeaderDto(station.Name, station.Currency),
            req.From, req.To,
            rows,
            rows.Sum(r => r.Liters),
            rows.Sum(r => r.LumpValue));
    }
}
