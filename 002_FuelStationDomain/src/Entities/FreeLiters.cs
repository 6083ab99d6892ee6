using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Free fuel liters for a cycle/fuel type, displayed as a separate line
/// ("نفط الحق") and deducted from payable liters.
/// </summary>
public class FreeLiters : BaseEntity
{
    public Guid FuelTypeId { get; set; }

    public Guid CycleId { get; set; }

    /// <summary>
    /// These liters are deducted from the cycle's metered liters before pricing.
    /// </summary>
    public decimal Liters { get; set; }

    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Stored separately from Liters times any price.
    /// </summary>
    public decimal LumpValue { get; set; }

    // Navigation properties.
    public FuelType FuelType { get; set; } = null!;

    public AccountingCycle Cycle { get; set; } = null!;
}
