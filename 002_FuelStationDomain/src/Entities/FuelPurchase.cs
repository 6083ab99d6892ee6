using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A fuel purchase/delivery into a tank, scoped to a cycle.
/// </summary>
public class FuelPurchase : BaseEntity
{
    public Guid FuelTypeId { get; set; }

    public Guid TankId { get; set; }

    public Guid CycleId { get; set; }

    /// <summary>
    /// Qty is the ordered quantity, and cost is charged on it.
    /// </summary>
    public decimal Qty { get; set; }

    // Units actually received from the supplier delivery;
    // ShortageQty = Qty - ReceivedQty.
    public decimal ReceivedQty { get; set; }

    /// <summary>
    /// Free text describing the shortage.
    /// </summary>
    public string? ShortageNotes { get; set; }

    /// <summary>
    /// Example: Qty 1000, ReceivedQty 980, UnitCost 2 gives TotalCost 2000, ShortageQty 20 and
    /// ShortageCost 40.
    /// </summary>
    public decimal UnitCost { get; set; }

    public DateOnly Date { get; set; }

    /// <summary>Computed: Qty * UnitCost. Not persisted.</summary>
    public decimal TotalCost => Qty * UnitCost;

    /// <summary>Computed: Qty - ReceivedQty. Not persisted.</summary>
    public decimal ShortageQty => Qty - ReceivedQty;

    /// <summary>Computed: ShortageQty * UnitCost. Not persisted.</summary>
    public decimal ShortageCost => ShortageQty * UnitCost;

    // Navigation properties.
    public FuelType FuelType { get; set; } = null!;

    public Tank Tank { get; set; } = null!;

    public AccountingCycle Cycle { get; set; } = null!;
}
