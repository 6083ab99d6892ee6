/*
 * Reads a station's license and returns its status as a LicenseStatusDto, or null when the station
 * has no license row. Unlike the tank commands, this query does not implement IRequirePermission.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Licensing;

// ════════════════════════════════════════════════════════
// GetLicenseStatusQuery (قراءة حالة الترخيص)
// ════════════════════════════════════════════════════════
public record GetLicenseStatusQuery(Guid StationId) : IRequest<LicenseStatusDto?>;

public class GetLicenseStatusQueryHandler : IRequestHandler<GetLicenseStatusQuery, LicenseStatusDto?>
{
    private readonly IAppDbContext _db;
    public GetLicenseStatusQueryHandler(IAppDbContext db)
        => _db = db;

    public async Task<LicenseStatusDto?> Handle(
        GetLicenseStatusQuery req, CancellationToken ct)
    {
        // Takes the first license whose StationId matches.
        var license = await _db.Licenses
            .FirstOrDefaultAsync(l => l.StationId == req.StationId, ct);

        // The DTO is built positionally, so the arguments must follow its parameter order, with
        // Fingerprint placed before TrialStartDate. A null result means no license exists rather
        // than an invalid one.
        return license is null ? null : new LicenseStatusDto(
            license.IsValid,
            license.IsActivated,
            license.IsTrialActive,
            license.TrialEndDate,
            license.Expires,
            license.DaysRemaining,
            license.Fingerprint,
            license.TrialStartDate
        );
    }
}
