using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Tax configuration scaffold. Not applied to calculations yet.
/// </summary>
public class TaxSetting : BaseEntity
{
    public decimal Rate { get; set; }

    /// <summary>
    /// This flag stays separate from Rate.
    /// </summary>
    public bool Enabled { get; set; }
}
