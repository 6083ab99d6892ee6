using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A station expense within a cycle.
/// A non-fuel expense record linked to a specific accounting cycle and category.
/// </summary>
public class Expense : BaseEntity
{
    /// <summary>
    /// The category is required, with a non-nullable key.
    /// </summary>
    public Guid CategoryId { get; set; }

    public Guid CycleId { get; set; }

    public decimal Amount { get; set; }

    public DateOnly Date { get; set; }

    /// <summary>
    /// Optional. Null means no notes.
    /// </summary>
    public string? Notes { get; set; }

    // Navigation properties.
    public ExpenseCategory Category { get; set; } = null!;

    public AccountingCycle Cycle { get; set; } = null!;
}
