using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Records each mobile access-gate attempt (per station) for audit.
/// </summary>
public class MobileAccessLog : BaseEntity
{
    /// <summary>
    /// The station tenant that the attempt was made against.
    /// </summary>
    public Guid StationTenantId { get; set; }

    public string Username { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? DeviceInfo { get; set; }

    /// <summary>
    /// Null when the address was not captured.
    /// </summary>
    public string? Ip { get; set; }
}
