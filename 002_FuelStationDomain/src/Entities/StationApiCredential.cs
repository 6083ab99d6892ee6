using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A station's API key, stored only as a hash; rotating it replaces the hash.
/// </summary>
public class StationApiCredential : BaseEntity
{
    public Guid StationTenantId { get; set; }

    public string ApiKeyHash { get; set; } = string.Empty;

    public DateTime? RotatedAt { get; set; }
}
