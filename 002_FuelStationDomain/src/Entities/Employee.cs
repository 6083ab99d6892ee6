/*
 * Describes a station employee; advances and salary payments are linked through their EmployeeId.
 */
using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// An employee of the station.
/// </summary>
public class Employee : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string Position { get; set; } = string.Empty;

    public decimal Salary { get; set; }

    public DateOnly HireDate { get; set; }

    // Navigation properties.
    public ICollection<EmployeeAdvance> Advances { get; private set; } = new List<EmployeeAdvance>();

    /// <summary>
    /// Salary payments also carry a CycleId, while advances carry only a date.
    /// </summary>
    public ICollection<SalaryPayment> SalaryPayments { get; private set; } = new List<SalaryPayment>();
}
