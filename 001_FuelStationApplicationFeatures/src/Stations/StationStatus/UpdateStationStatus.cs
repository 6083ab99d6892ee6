/*
 * Replaces a station's open flag, hours and coordinates. The handler loads the station by id,
 * copies all five values from the command onto it and saves.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Stations.StationStatus;

public record UpdateStationStatusCommand(
    Guid StationId,
    bool IsOpen,
    TimeOnly? OpeningTime,
    TimeOnly? ClosingTime,
    double? Latitude,
    double? Longitude) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Station.ManageStatus";
}

public class UpdateStationStatusCommandHandler : IRequestHandler<UpdateStationStatusCommand>
{
    private readonly IAppDbContext _db;
    public UpdateStationStatusCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateStationStatusCommand req, CancellationToken ct)
    {
        // FirstAsync throws when no station has this id, so an unknown id fails instead of adding
        // a station.
        var s = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);
        s.IsOpen = req.IsOpen;
        // Every field is assigned even when the command holds null, so a null time or coordinate
        // clears the stored value.
        s.OpeningTime = req.OpeningTime;
        s.ClosingTime = req.ClosingTime;
        s.Latitude = req.Latitude;
        s.Longitude = req.Longitude;
        await _db.SaveChangesAsync(ct);
    }
}
