using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A station registered in the cloud master database. Its Id is given by the caller.
/// </summary>
public class StationTenant : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public DateTime ProvisionedAt { get; set; }
}
