using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A salary payment to an employee, scoped to a cycle.
/// </summary>
public class SalaryPayment : BaseEntity
{
    public Guid EmployeeId { get; set; }

    public Guid CycleId { get; set; }

    /// <summary>
    /// Paid amount, which may differ from Employee.Salary.
    /// </summary>
    public decimal Amount { get; set; }

    public DateOnly Date { get; set; }

    // Navigation properties.
    public Employee Employee { get; set; } = null!;

    /// <summary>
    /// The cycle this payment is booked to.
    /// </summary>
    public AccountingCycle Cycle { get; set; } = null!;
}
