using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Per-station, per-fuel-type toggle that hides this fuel type from the client's
/// purchase flow and prices display. Supports optional automatic daily disable
/// at a configured time.
/// </summary>
public class FuelAvailability : BaseEntity
{
    public Guid StationId { get; set; }

    public Guid FuelTypeId { get; set; }

    /// <summary>
    /// Fuel is visible by default until switched off.
    /// </summary>
    public bool IsAvailable { get; set; } = true;

    /// <summary>Optional daily time to automatically disable this fuel type (local Iraq time). Null = no auto-disable.</summary>
    public TimeOnly? AutoUnavailableTime { get; set; }

    /// <summary>The last calendar date the auto-disable job ran for this row, so it executes at most once per day per row.</summary>
    public DateOnly? LastAutoDisabledDate { get; set; }

    // Navigation properties.
    public Station Station { get; set; } = null!;

    /// <summary>
    /// A row is one station and one fuel type pair.
    /// </summary>
    public FuelType FuelType { get; set; } = null!;
}
