using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Sell price per fuel type for a given cycle.
/// </summary>
public class FuelPrice : BaseEntity
{
    public Guid FuelTypeId { get; set; }

    public Guid CycleId { get; set; }

    /// <summary>
    /// This is the price applied to payable liters in fuel revenue.
    /// </summary>
    public decimal SellPrice { get; set; }

    // Navigation properties.
    public FuelType FuelType { get; set; } = null!;

    public AccountingCycle Cycle { get; set; } = null!;
}
