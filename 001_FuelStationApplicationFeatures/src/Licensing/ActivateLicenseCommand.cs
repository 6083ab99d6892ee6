/*
 * Records an activation on a station's existing license row. The handler finds the row by station
 * id, overwrites the token, fingerprint and expiry with the request values, stamps the activation
 * time and saves. It never creates a row, so a row such as the trial command creates must already
 * exist.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Licensing;

/// <summary>
/// Marked to bypass the license gate so a station whose license is not valid can still be
/// activated.
/// </summary>
public record ActivateLicenseCommand(Guid StationId, string ActivationCode, string Fingerprint, DateOnly Expires)
    : IRequest, IRequirePermission, IBypassLicenseGuard
{
    public string RequiredPermission => "Settings.Manage";
}

public class ActivateLicenseCommandHandler : IRequestHandler<ActivateLicenseCommand>
{
    private readonly IAppDbContext _db;
    public ActivateLicenseCommandHandler(IAppDbContext db) { _db = db; }

    public async Task Handle(ActivateLicenseCommand req, CancellationToken ct)
    {
        // With no row for the station, the handler throws instead of creating one.
        var license = await _db.Licenses.FirstOrDefaultAsync(l => l.StationId == req.StationId, ct)
            ?? throw new InvalidOperationException("لم يتم تهيئة الترخيص للمحطة.");

        license.Token       = req.ActivationCode;
        license.Fingerprint = req.Fingerprint;
        license.Expires     = req.Expires;
        // Stored in UTC, unlike the trial start date, which comes from the local date.
        license.ActivatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
