/*
 * Exposes each persisted entity set as an Entity Framework Core DbSet, along with a save method,
 * so application code can query and stage changes without depending on a concrete context. Reads
 * run against the sets directly. Added, edited or removed entities become persistent only when
 * SaveChangesAsync is awaited.
 */
namespace FuelStation.Application.Common.Interfaces;

using Microsoft.EntityFrameworkCore;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Identity;

public interface IAppDbContext
{
    DbSet<Station> Stations { get; }
    DbSet<FuelType> FuelTypes { get; }
    DbSet<Tank> Tanks { get; }
    DbSet<Pump> Pumps { get; }
    DbSet<PumpReading> PumpReadings { get; }
    DbSet<AccountingCycle> AccountingCycles { get; }
    DbSet<FuelPrice> FuelPrices { get; }
    DbSet<FreeLiters> FreeLiters { get; }
    DbSet<FuelPurchase> FuelPurchases { get; }
    DbSet<FuelAvailability> FuelAvailabilities { get; }
    DbSet<CycleProfit> CycleProfits { get; }
    DbSet<Partner> Partners { get; }
    DbSet<PartnerShare> PartnerShares { get; }
    DbSet<PartnerDistribution> PartnerDistributions { get; }
    DbSet<PartnerTransaction> PartnerTransactions { get; }
    DbSet<AdditionalIncome> AdditionalIncomes { get; }
    DbSet<ExpenseCategory> ExpenseCategories { get; }
    DbSet<Expense> Expenses { get; }
    DbSet<Employee> Employees { get; }
    DbSet<EmployeeAdvance> EmployeeAdvances { get; }
    DbSet<SalaryPayment> SalaryPayments { get; }
    DbSet<Document> Documents { get; }
    DbSet<AuditLog> AuditLogs { get; }
    DbSet<License> Licenses { get; }
    DbSet<ChangeLog> ChangeLogs { get; }
    DbSet<TaxSetting> TaxSettings { get; }
    DbSet<MobileUser> MobileUsers { get; }
    DbSet<AppPermission> Permissions { get; }
    DbSet<RolePermission> RolePermissions { get; }
    DbSet<AppUserRole> UserRoles { get; }

    /// <summary>
    /// This matches the DbContext method signature, whose integer result is the number of state
    /// entries written.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
