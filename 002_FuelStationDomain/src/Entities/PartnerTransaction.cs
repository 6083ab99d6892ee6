using FuelStation.Domain.Common;
using FuelStation.Domain.Enums;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A deposit or withdrawal against a partner's balance within a cycle.
/// </summary>
public class PartnerTransaction : BaseEntity
{
    public Guid PartnerId { get; set; }

    public Guid CycleId { get; set; }

    /// <summary>
    /// The type decides the direction, so Amount is stored unsigned.
    /// </summary>
    public PartnerTransactionType Type { get; set; }

    public decimal Amount { get; set; }

    public DateOnly Date { get; set; }

    public string? Notes { get; set; }

    // Navigation properties.
    public Partner Partner { get; set; } = null!;

    public AccountingCycle Cycle { get; set; } = null!;
}
