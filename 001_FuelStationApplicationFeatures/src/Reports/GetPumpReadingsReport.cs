/*
 * Builds a pump-readings report for one station by loading its header, then reading its pumps'
 * readings filtered by optional fuel type and opening-date range, ordered by pump code then
 * opening date. The distributed volume is then totalled in memory.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

public record PumpReadingsReportDto(
    StationHeaderDto Station,
    List<PumpReadingReportRow> Rows,
    decimal TotalDistributed);

public record GetPumpReadingsReportQuery(
    Guid StationId,
    DateOnly? From,
    DateOnly? To,
    Guid? FuelTypeId) : IRequest<PumpReadingsReportDto>;

public class GetPumpReadingsReportQueryHandler : IRequestHandler<GetPumpReadingsReportQuery, PumpReadingsReportDto>
{
    private readonly IAppDbContext _db;
    public GetPumpReadingsReportQueryHandler(IAppDbContext db) => _db = db;

    public async Task<PumpReadingsReportDto> Handle(GetPumpReadingsReportQuery req, CancellationToken ct)
    {
        // FirstAsync throws when no station matches, so an unknown id fails before readings are
        // queried.
        var station = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);

        var query = _db.PumpReadings
            .Where(r => r.Pump.Tank.StationId == req.StationId);

        if (req.FuelTypeId.HasValue)
            query = query.Where(r => r.Pump.Tank.FuelTypeId == req.FuelTypeId.Value);
        // Both date bounds are inclusive and test only OpeningDate, so From = To selects readings
        // opened on that day.
        if (req.From.HasValue)
            query = query.Where(r => r.OpeningDate >= req.From.Value);
        if (req.To.HasValue)
            query = query.Where(r => r.OpeningDate <= req.To.Value);

        var rows = await query
            .OrderBy(r => r.Pump.Code)
            .ThenBy(r => r.OpeningDate)
            .Select(r => new PumpReadingReportRow(
                r.Pump.Code,
                r.Pump.Tank.FuelType.Name,
                r.Opening,
                r.OpeningDate,
                r.Closing,
                r.ClosingDate,
                r.ClosingDate == null ? 0 : r.Closing - r.Opening))
            .ToListAsync(ct);

        // Summing the loaded rows keeps the total equal to the listed rows, and 0 when none match.
        return new PumpReadingsReportDto(
            new StationHeaderDto(station.Name, station.Currency),
            rows,
            TotalDistributed: rows.Sum(r => r.Distributed));
    }
}
