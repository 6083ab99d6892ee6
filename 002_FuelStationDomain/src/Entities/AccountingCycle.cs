/*
 * Defines one accounting period of a station: a start date, an optional end date, a frequency and
 * an open or closed status. Every cycle-scoped record hangs off one of its collections. Each
 * collection starts as an empty list and has a private setter, so it is never null and is changed
 * by adding items rather than by replacing it.
 */
using FuelStation.Domain.Common;
using FuelStation.Domain.Enums;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A fixed accounting period (monthly/quarterly/semi-annual/annual) to which
/// all financial records (expenses, advances, partner transactions, pump readings)
/// are scoped.
/// </summary>
public class AccountingCycle : BaseEntity
{
    public Guid StationId { get; set; }

    public DateOnly StartDate { get; set; }

    /// <summary>
    /// Nothing in this entity derives the end date from StartDate and Type, so it stays null until
    /// it is set.
    /// </summary>
    public DateOnly? EndDate { get; set; }

    /// <summary>
    /// Defaults to Monthly on its own; nothing here copies the owning station's CycleType.
    /// </summary>
    public CycleType Type { get; set; } = CycleType.Monthly;

    public CycleStatus Status { get; set; } = CycleStatus.Open;

    // Navigation properties.
    public Station Station { get; set; } = null!;

    /// <summary>
    /// Null until a CycleProfit row references this cycle.
    /// </summary>
    public CycleProfit? Profit { get; set; }

    public ICollection<PumpReading> PumpReadings { get; private set; } = new List<PumpReading>();

    public ICollection<FuelPrice> FuelPrices { get; private set; } = new List<FuelPrice>();

    public ICollection<FreeLiters> FreeLiters { get; private set; } = new List<FreeLiters>();

    public ICollection<AdditionalIncome> AdditionalIncomes { get; private set; } = new List<AdditionalIncome>();

    public ICollection<Expense> Expenses { get; private set; } = new List<Expense>();

    public ICollection<SalaryPayment> SalaryPayments { get; private set; } = new List<SalaryPayment>();

    public ICollection<FuelPurchase> Purchases { get; private set; } = new List<FuelPurchase>();

    public ICollection<PartnerDistribution> PartnerDistributions { get; private set; } = new List<PartnerDistribution>();

    public ICollection<PartnerTransaction> PartnerTransactions { get; private set; } = new List<PartnerTransaction>();
}
