using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A named expense category - admin-managed reference data.
/// </summary>
public class ExpenseCategory : BaseEntity
{
    /// <summary>
    /// Display name. Uniqueness is not enforced here.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    // Navigation properties.
    public ICollection<Expense> Expenses { get; private set; } = new List<Expense>();
}
