using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Licensing;

// Runs once at first launch when no license exists yet — creates the trial row.
// Bypasses the license gate so the very first boot can complete.
public record InitializeTrialCommand(Guid StationId) : IRequest<Guid>, IBypassLicenseGuard;

public class InitializeTrialCommandHandler : IRequestHandler<InitializeTrialCommand, Guid>
{
    private readonly IAppDbContext _db;
    public InitializeTrialCommandHandler(IAppDbContext db) { _db = db; }

    /// <summary>
    /// Idempotent. A repeated call returns the existing row's id instead of adding a second license
    /// for the station.
    /// </summary>
    public async Task<Guid> Handle(InitializeTrialCommand req, CancellationToken ct)
    {
        var existing = await _db.Licenses.FirstOrDefaultAsync(l => l.StationId == req.StationId, ct);
        if (existing is not null) return existing.Id;

        var license = new License
        {
            StationId = req.StationId,
            TrialStartDate = DateOnly.FromDateTime(DateTime.Today),
        };
        _db.Licenses.Add(license);
        await _db.SaveChangesAsync(ct);
        return license.Id;
    }
}
