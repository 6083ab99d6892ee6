/*
 * Sets or clears the time at which one fuel at one station is automatically made unavailable,
 * updating its availability row or creating one.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Stations.StationStatus;

public record SetFuelAutoOffTimeCommand(
    Guid StationId,
    Guid FuelTypeId,
    TimeOnly? AutoUnavailableTime
) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Station.ManageStatus";
}

public class SetFuelAutoOffTimeCommandHandler : IRequestHandler<SetFuelAutoOffTimeCommand>
{
    private readonly IAppDbContext _db;
    public SetFuelAutoOffTimeCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(SetFuelAutoOffTimeCommand req, CancellationToken ct)
    {
        var fa = await _db.FuelAvailabilities.FirstOrDefaultAsync(a => a.StationId == req.StationId && a.FuelTypeId == req.FuelTypeId, ct);
        // A new row starts available, matching how the status query treats a missing row; only the
        // time comes from the request.
        if (fa is null)
            _db.FuelAvailabilities.Add(new FuelAvailability
            {
                StationId = req.StationId, FuelTypeId = req.FuelTypeId,
                IsAvailable = true, AutoUnavailableTime = req.AutoUnavailableTime
            });
        else fa.AutoUnavailableTime = req.AutoUnavailableTime;

        // One save covers both the insert and the update; a null time is stored, clearing it.
        await _db.SaveChangesAsync(ct);
    }
}
