using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Immutable audit trail of administrative mutations (cycle close/reopen,
/// user/role/station/fuel-type changes, structural setting changes).
/// </summary>
public class AuditLog : BaseEntity
{
    public string Entity { get; set; } = string.Empty;

    /// <summary>
    /// Entity names the type as text, and this holds the id of the mutated row.
    /// </summary>
    public Guid EntityId { get; set; }

    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Null values allow for actions that have no before or after state.
    /// </summary>
    public string? OldValues { get; set; }

    public string? NewValues { get; set; }

    public Guid UserId { get; set; }

    /// <summary>
    /// Stamped in UTC when the object is constructed, not when it is saved.
    /// </summary>
    public DateTime At { get; set; } = DateTime.UtcNow;
}
