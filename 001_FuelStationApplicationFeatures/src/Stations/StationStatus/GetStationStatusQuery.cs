/*
 * Builds one station's status: open flag, hours, coordinates and an availability entry per fuel
 * type. The handler loads the station, every fuel type ordered by name and that station's
 * availability rows keyed by fuel type, then joins them in memory.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Stations.StationStatus;

public record FuelAvailabilityDto(Guid FuelTypeId, string FuelTypeName, bool IsAvailable, TimeOnly? AutoUnavailableTime);
public record StationStatusDto(
    Guid StationId, string Name, bool IsOpen,
    TimeOnly? OpeningTime, TimeOnly? ClosingTime,
    double? Latitude, double? Longitude,
    List<FuelAvailabilityDto> FuelAvailability
);

public record GetStationStatusQuery(Guid StationId) : IRequest<StationStatusDto>;

public class GetStationStatusQueryHandler : IRequestHandler<GetStationStatusQuery, StationStatusDto>
{
    private readonly IAppDbContext _db;
    public GetStationStatusQueryHandler(IAppDbContext db) => _db = db;

    public async Task<StationStatusDto> Handle(GetStationStatusQuery req, CancellationToken ct)
    {
        // FirstAsync throws when no station has this id, so an unknown id fails rather than
        // yielding null.
        var station = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);

        var fuelTypes = await _db.FuelTypes.OrderBy(f => f.Name).ToListAsync(ct);
        // ToDictionaryAsync throws if two rows share a FuelTypeId for this station.
        var availabilityByFuelType = await _db.FuelAvailabilities
            .Where(a => a.StationId == req.StationId)
            .ToDictionaryAsync(a => a.FuelTypeId, ct);

        var fuelAvailability = fuelTypes.Select(ft => {
            availabilityByFuelType.TryGetValue(ft.Id, out var a);
            // A fuel type without a row counts as available with no auto-off time, so it still
            // appears in the list.
            return new FuelAvailabilityDto(ft.Id, ft.Name, a is null || a.IsAvailable, a?.AutoUnavailableTime);
        }).ToList();

        return new StationStatusDto(
            station.Id, station.Name, station.IsOpen,
            station.OpeningTime, station.ClosingTime,
            station.Latitude, station.Longitude,
            fuelAvailability
        );
    }
}
