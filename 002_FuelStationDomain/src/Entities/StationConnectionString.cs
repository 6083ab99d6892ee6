using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Where a station's own database lives; the connection string is stored protected.
/// </summary>
public class StationConnectionString : BaseEntity
{
    public Guid StationTenantId { get; set; }

    public string Server { get; set; } = string.Empty;

    public string Database { get; set; } = string.Empty;

    public string EncryptedConnectionString { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
}
