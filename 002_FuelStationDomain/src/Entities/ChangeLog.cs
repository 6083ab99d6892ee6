using FuelStation.Domain.Common;
using FuelStation.Domain.Enums;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Offline-first sync change-log row. Carries the server-assigned,
/// monotonically increasing Seq and the sync status. The mutated entity's
/// own business Id is carried in <see cref="EntityId"/>.
/// </summary>
public class ChangeLog : BaseEntity
{
    /// <summary>Name of the entity type that was mutated (e.g. "Expense"). Not an entity FK.</summary>
    public string Entity { get; set; } = string.Empty;

    /// <summary>Genuine Guid business key of the entity that was mutated.</summary>
    public Guid EntityId { get; set; }

    /// <summary>Mutation kind; one of "create", "update", "delete".</summary>
    public string Op { get; set; } = string.Empty;

    /// <summary>Serialized mutation payload (JSON).</summary>
    public string? Payload { get; set; }

    /// <summary>
    /// Server-assigned, monotonically increasing sequence number; never
    /// client-supplied and never reused.
    /// </summary>
    public long Seq { get; set; }

    /// <summary>
    /// Server-authoritative sync status lifecycle. Inserted as
    /// <see cref="SyncStatus.Pending"/> (0), promoted to
    /// <see cref="SyncStatus.Synced"/> (1) only after the client ACKs the
    /// pull that served this row.
    /// </summary>
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

    /// <summary>UTC timestamp of the most recent attempt to serve this row to a
    /// sync client. NULL until first served.</summary>
    public DateTime? LastAttemptAt { get; set; }

    /// <summary>UTC timestamp at which the sync client confirmed this row was
    /// applied locally. NULL until the row is synced.</summary>
    public DateTime? ConfirmedAt { get; set; }

    /// <summary>Count of times this row has been served to a sync client
    /// without a confirming ack.</summary>
    public int RetryCount { get; set; }
}
