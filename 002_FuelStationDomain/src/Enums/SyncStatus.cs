namespace FuelStation.Domain.Enums;

/// <summary>
/// Offline-first sync delivery status of a <see
/// cref="FuelStation.Domain.Entities.ChangeLog"/> row.
/// </summary>
public enum SyncStatus
{
    /// <summary>Newly inserted rows start here.</summary>
    Pending = 0,

    /// <summary>Terminal-success status; promoted only after a client ACK.</summary>
    Synced = 1,

    /// <summary>Terminal-failure status.</summary>
    Failed = 2
}
