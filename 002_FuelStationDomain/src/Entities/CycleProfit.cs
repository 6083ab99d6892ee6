using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Authoritative, read-only settlement snapshot computed once when a cycle is closed.
/// Guid key, one-to-one with AccountingCycle.
/// </summary>
public class CycleProfit : BaseEntity
{
    public Guid CycleId { get; set; }

    /// <summary>
    /// Metered liters, before free liters are deducted.
    /// </summary>
    public decimal TotalDistributedLiters { get; set; }

    /// <summary>
    /// The sold figure can differ from the distributed figure.
    /// </summary>
    public decimal TotalSoldLiters { get; set; }

    public decimal FuelRevenue { get; set; }

    public decimal ExtraIncome { get; set; }

    public decimal Expenses { get; set; }

    public decimal Salaries { get; set; }

    public decimal Advances { get; set; }

    public decimal FuelPurchasesCost { get; set; }

    public decimal FuelShortageCost { get; set; }

    public decimal CarryForwardIn { get; set; }

    /// <summary>
    /// The snapshot keeps carry-forward in and out beside net profit.
    /// </summary>
    public decimal NetProfit { get; set; }

    public decimal CarryForwardOut { get; set; }

    /// <summary>
    /// This is the amount that is split among partners.
    /// </summary>
    public decimal DistributableProfit { get; set; }

    public DateTime ClosedAt { get; set; }

    // Navigation properties.
    public AccountingCycle Cycle { get; set; } = null!;
}
