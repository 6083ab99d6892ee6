using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// An advance (loan) paid to an employee. Settlement per
/// partner agreement when advance deduction is enabled.
/// </summary>
public class EmployeeAdvance : BaseEntity
{
    public Guid EmployeeId { get; set; }

    public decimal Amount { get; set; }

    public DateOnly Date { get; set; }

    /// <summary>
    /// Settled and SettledDate are separate fields, so nothing here keeps them consistent.
    /// </summary>
    public bool Settled { get; set; }

    public DateOnly? SettledDate { get; set; }

    // Navigation properties.
    public Employee Employee { get; set; } = null!;
}
