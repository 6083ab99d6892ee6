using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Per-station loop-prevention ledger for offline-first sync ingest. Records
/// which server-side <see cref="ChangeLog"/> row caused a local write, so a
/// change that comes back in a pull is not pushed again.
/// </summary>
public class SyncIngestLog : BaseEntity
{
    /// <summary>The server-side <see cref="ChangeLog"/>.<c>Id</c> of the row whose apply caused this local write.</summary>
    public Guid SourceChangeLogId { get; set; }

    /// <summary>Name of the entity type that was (re)applied. Not an entity FK, matching <see cref="ChangeLog"/>.Entity's convention.</summary>
    public string Entity { get; set; } = string.Empty;

    /// <summary>Genuine Guid business key of the entity that was (re)applied.</summary>
    public Guid EntityId { get; set; }

    /// <summary>Mutation kind; one of "create", "update", "delete", matching <see cref="ChangeLog"/>.Op's convention.</summary>
    public string Op { get; set; } = string.Empty;

    /// <summary>UTC timestamp at which this ingest write was recorded.</summary>
    public DateTime AppliedAt { get; set; } = DateTime.UtcNow;
}
