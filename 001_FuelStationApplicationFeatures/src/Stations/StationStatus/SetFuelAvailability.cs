/*
 * Records whether a station currently offers a given fuel type. The command carries both ids and
 * the flag, and exposes its permission string through IRequirePermission. The handler finds the
 * row for that station and fuel pair, adds one if none exists or overwrites the flag, and then
 * commits once.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Stations.StationStatus;

public record SetFuelAvailabilityCommand(
    Guid StationId,
    Guid FuelTypeId,
    bool IsAvailable) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Station.ManageStatus";
}

public class SetFuelAvailabilityCommandHandler : IRequestHandler<SetFuelAvailabilityCommand>
{
    private readonly IAppDbContext _db;
    public SetFuelAvailabilityCommandHandler(IAppDbContext db) => _db = db;

    // Upsert: if row doesn't exist, create it; otherwise update the flag.
    public async Task Handle(SetFuelAvailabilityCommand req, CancellationToken ct)
    {
        // If several rows match the pair, only the first one is changed.
        var existing = await _db.FuelAvailabilities
            .FirstOrDefaultAsync(a => a.StationId == req.StationId && a.FuelTypeId == req.FuelTypeId, ct);

        if (existing is null)
        {
            _db.FuelAvailabilities.Add(new FuelAvailability
            {
                StationId = req.StationId,
                FuelTypeId = req.FuelTypeId,
                IsAvailable = req.IsAvailable
            });
        }
        else
        {
            existing.IsAvailable = req.IsAvailable;
        }
        // One save covers both branches, and the existing row is tracked, so setting its flag is
        // enough for the change to be written.
        await _db.SaveChangesAsync(ct);
    }
}
