using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Tax configuration scaffold (spec D-01). Not applied to calculations in Phase 1.
/// </summary>
public class TaxSetting : BaseEntity
{
    public decimal Rate { get; set; }

    /// <summary>
    /// This flag stays separate from Rate.
    /// </summary>
    public bool Enabled { get; set; }
}
