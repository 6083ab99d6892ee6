using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Non-fuel income added during a cycle.
/// </summary>
public class AdditionalIncome : BaseEntity
{
    /// <summary>
    /// The cycle the income counts toward. Its Amount feeds the extraIncome term of net profit.
    /// </summary>
    public Guid CycleId { get; set; }

    public string Source { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public DateOnly Date { get; set; }

    // Navigation properties.
    public AccountingCycle Cycle { get; set; } = null!;
}
