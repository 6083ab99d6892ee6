using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Per-station license record for the mobile gate (spec D-06): a 6-month
/// trial clock and/or an activated license carrying a signed token. Distinct
/// from the station-level <see cref="License"/>.
/// </summary>
public class StationLicenseRecord : BaseEntity
{
    /// <summary>
    /// This matches MobileAccessLog.StationTenantId.
    /// </summary>
    public Guid StationTenantId { get; set; }

    public DateOnly? TrialStartDate { get; set; }

    public string? Token { get; set; }

    public string? Fingerprint { get; set; }

    public DateOnly? Expires { get; set; }

    public DateTime? ActivatedAt { get; set; }

    /// <summary>
    /// This flag is independent of the trial or activation dates.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
