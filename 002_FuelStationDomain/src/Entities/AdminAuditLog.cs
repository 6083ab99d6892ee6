using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// An action taken by a cloud administrator.
/// </summary>
public class AdminAuditLog : BaseEntity
{
    public string AdminEmail { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public string? Details { get; set; }

    public string? Ip { get; set; }

    public Guid? TargetStationId { get; set; }
}
