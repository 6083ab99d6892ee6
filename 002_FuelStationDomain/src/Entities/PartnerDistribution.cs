using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Per-partner profit distribution line for a closed cycle,
/// written when the cycle is closed and immutable afterwards.
/// </summary>
public class PartnerDistribution : BaseEntity
{
    public Guid CycleId { get; set; }

    public Guid PartnerId { get; set; }

    /// <summary>
    /// Copies the name at close, so renaming a partner leaves past settlements unchanged.
    /// </summary>
    public string PartnerNameSnapshot { get; set; } = string.Empty;

    public decimal Percent { get; set; }

    /// <summary>
    /// The partner's amount for this cycle.
    /// </summary>
    public decimal Amount { get; set; }

    // Navigation properties.
    public AccountingCycle Cycle { get; set; } = null!;

    public Partner Partner { get; set; } = null!;
}
