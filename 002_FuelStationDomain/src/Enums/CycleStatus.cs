namespace FuelStation.Domain.Enums;

/// <summary>
/// Lifecycle status of an accounting cycle.
/// </summary>
public enum CycleStatus
{
    /// <summary>Cycle is open.</summary>
    Open = 1,

    /// <summary>Cycle is closed; settlement is immutable until reopened.</summary>
    Closed = 2
}
