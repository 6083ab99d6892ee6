using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Opening- and closing-meter readings of a pump within a cycle
/// (opening, closing per counter per cycle).
/// Empty "before" readings are permitted.
/// </summary>
public class PumpReading : BaseEntity
{
    public Guid PumpId { get; set; }

    public Guid CycleId { get; set; }

    /// <summary>
    /// Zero is allowed when there is no earlier reading.
    /// </summary>
    public decimal Opening { get; set; }

    public DateOnly OpeningDate { get; set; }

    public decimal Closing { get; set; }

    /// <summary>
    /// Null while the closing reading is not yet taken.
    /// </summary>
    public DateOnly? ClosingDate { get; set; }

    /// <summary>Computed: Closing - Opening. Not persisted.</summary>
    public decimal DistributedLiters => Closing - Opening;

    // Navigation properties.
    public Pump Pump { get; set; } = null!;

    public AccountingCycle Cycle { get; set; } = null!;
}
