using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using FuelStation.Infrastructure.Persistence.Configurations;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Persistence.Tenant;

/// <summary>
/// The per-station (tenant) database context: the daily-operations schema for a
/// single fuel station. Connection string is resolved at request time by the
/// factory, not at DI registration.
/// </summary>
public class StationDbContext : DbContext
{
    /// <summary>
    /// Options are built per station by the factory, so the same context type can point at a
    /// different database on each request.
    /// </summary>
    public StationDbContext(DbContextOptions<StationDbContext> options) : base(options) { }

    // Reference data
    public DbSet<Station> Stations => Set<Station>();
    public DbSet<FuelType> FuelTypes => Set<FuelType>();
    public DbSet<Tank> Tanks => Set<Tank>();
    public DbSet<Pump> Pumps => Set<Pump>();

    // Pump readings and accounting cycles
    public DbSet<PumpReading> PumpReadings => Set<PumpReading>();
    public DbSet<AccountingCycle> AccountingCycles => Set<AccountingCycle>();

    // Fuel pricing, free liters, purchases, and availability
    public DbSet<FuelPrice> FuelPrices => Set<FuelPrice>();
    public DbSet<FreeLiters> FreeLiters => Set<FreeLiters>();
    public DbSet<FuelPurchase> FuelPurchases => Set<FuelPurchase>();
    public DbSet<FuelAvailability> FuelAvailabilities => Set<FuelAvailability>();

    // Cycle profit (financial reconciliation per accounting cycle)
    public DbSet<CycleProfit> CycleProfits => Set<CycleProfit>();

    // Partners
    public DbSet<Partner> Partners => Set<Partner>();
    public DbSet<PartnerShare> PartnerShares => Set<PartnerShare>();
    public DbSet<PartnerDistribution> PartnerDistributions => Set<PartnerDistribution>();
    public DbSet<PartnerTransaction> PartnerTransactions => Set<PartnerTransaction>();

    // Income and expenses
    public DbSet<AdditionalIncome> AdditionalIncomes => Set<AdditionalIncome>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();

    // Employees and payroll
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeAdvance> EmployeeAdvances => Set<EmployeeAdvance>();
    public DbSet<SalaryPayment> SalaryPayments => Set<SalaryPayment>();

    // Documents and tax
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<TaxSetting> TaxSettings => Set<TaxSetting>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    // مستخدمو تطبيق الموبايل للمحطة
    public DbSet<MobileUser> MobileUsers => Set<MobileUser>();

    // سجلّ المزامنة التوافقية — نقل التغييرات القادمة من الموبايل
    public DbSet<SyncIngestLog> SyncIngestLogs => Set<SyncIngestLog>();

    /// <summary>
    /// The order matters here. Configurations are applied first, and the concurrency pass then
    /// walks the finished model. Moving the loop earlier would miss entity types that are only
    /// added by configurations.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        // لا نسجّل إعدادات الهوية (AppUser/AppRole/AppPermission/RolePermission) في قاعدة المحطة:
        // الهوية تعيش حصرياً في القاعدة الرئيسية. إعدادات جداول بيانات المحطة
        // (Station, FuelType, PumpReading...) في ذات المجلّد تُسجَّل. LicenseConfiguration
        // و ChangeLogConfiguration تعيش في الرئيسية فقط → مُستبعَدة أيضاً.

        // Only configuration classes whose namespace is exactly the shared Configurations
        // namespace are picked up. Classes in sub-namespaces, such as Tenant.Configurations, are
        // skipped, so each of those must be applied by hand as below.
        builder.ApplyConfigurationsFromAssembly(typeof(StationDbContext).Assembly,
            type => type.Namespace == "FuelStation.Infrastructure.Persistence.Configurations"
                    && !ExcludedSharedConfigurations.Contains(type));

        // إعداد خاصّ بالمزامنة (ليس في مجلّد Configurations المشترك)
        builder.ApplyConfiguration(new Configurations.SyncIngestLogConfiguration());

        // Optimistic concurrency token for every BaseEntity.
        foreach (var entity in builder.Model.GetEntityTypes()
                     .Where(t => typeof(BaseEntity).IsAssignableFrom(t.ClrType)))
        {
            // Every BaseEntity's RowVersion is compared on UPDATE and DELETE. If the row was
            // changed since it was loaded, SaveChanges raises DbUpdateConcurrencyException. The
            // loop runs after all configurations so that it covers every mapped entity.
            builder.Entity(entity.ClrType).Property(nameof(BaseEntity.RowVersion)).IsConcurrencyToken();
        }
    }

    /// <summary>
    /// These types live in the shared namespace but describe master-only tables. Leaving one out of
    /// this set would map an identity, licence or change-log table into every station database.
    /// </summary>
    private static readonly HashSet<Type> ExcludedSharedConfigurations = new()
    {
        typeof(AppUserConfiguration),
        typeof(AppRoleConfiguration),
        typeof(AppPermissionConfiguration),
        typeof(RolePermissionConfiguration),
        typeof(LicenseConfiguration),
        typeof(ChangeLogConfiguration),
    };
}
