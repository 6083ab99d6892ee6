/*
 * An Entity Framework Core Identity context that exposes the station, accounting, staff and
 * permission tables and turns each save into a record of changes for offline sync. The model is
 * built in three steps: configurations from one namespace, a concurrency token on every BaseEntity
 * type, then each injected module's own entities. SaveChangesAsync stamps times and bumps
 * RowVersion on added and modified entities. It then adds a ChangeLog row for each syncable
 * change, and base SaveChangesAsync writes all of it in one save.
 */
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure.Sync;
using FuelStation.Shared.Plugins;
using FuelStation.Shared.Sync;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Persistence;

/// <summary>
/// The Identity base uses Guid keys and a custom AppUserRole join type, with the stock claim, login
/// and token types.
/// </summary>
public class AppDbContext(
    DbContextOptions<AppDbContext> options,
    IEnumerable<IModule> modules,
    IChangeLogSequenceProvider sequenceProvider)
    : IdentityDbContext<AppUser, AppRole, Guid, IdentityUserClaim<Guid>, AppUserRole,
        IdentityUserLogin<Guid>, IdentityRoleClaim<Guid>, IdentityUserToken<Guid>>(options),
      Application.Common.Interfaces.IAppDbContext
{
    /// <summary>
    /// Used only while the model is built.
    /// </summary>
    private readonly IEnumerable<IModule> _modules = modules;
    /// <summary>
    /// Called once for each ChangeLog row to get its Seq.
    /// </summary>
    private readonly IChangeLogSequenceProvider _sequenceProvider = sequenceProvider;

    public DbSet<Station> Stations => Set<Station>();
    public DbSet<FuelType> FuelTypes => Set<FuelType>();
    public DbSet<Tank> Tanks => Set<Tank>();
    public DbSet<Pump> Pumps => Set<Pump>();
    public DbSet<PumpReading> PumpReadings => Set<PumpReading>();
    public DbSet<AccountingCycle> AccountingCycles => Set<AccountingCycle>();
    public DbSet<FuelPrice> FuelPrices => Set<FuelPrice>();
    public DbSet<FreeLiters> FreeLiters => Set<FreeLiters>();
    public DbSet<FuelPurchase> FuelPurchases => Set<FuelPurchase>();
    public DbSet<FuelAvailability> FuelAvailabilities => Set<FuelAvailability>();
    public DbSet<CycleProfit> CycleProfits => Set<CycleProfit>();
    public DbSet<Partner> Partners => Set<Partner>();
    public DbSet<PartnerShare> PartnerShares => Set<PartnerShare>();
    public DbSet<PartnerDistribution> PartnerDistributions => Set<PartnerDistribution>();
    public DbSet<PartnerTransaction> PartnerTransactions => Set<PartnerTransaction>();
    public DbSet<AdditionalIncome> AdditionalIncomes => Set<AdditionalIncome>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeAdvance> EmployeeAdvances => Set<EmployeeAdvance>();
    public DbSet<SalaryPayment> SalaryPayments => Set<SalaryPayment>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<License> Licenses => Set<License>();
    public DbSet<ChangeLog> ChangeLogs => Set<ChangeLog>();
    public DbSet<TaxSetting> TaxSettings => Set<TaxSetting>();
    public DbSet<MobileUser> MobileUsers => Set<MobileUser>();
    public DbSet<AppPermission> Permissions => Set<AppPermission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        // Only types whose namespace matches this string exactly are applied; configurations
        // elsewhere in the assembly are ignored.
        builder.ApplyConfigurationsFromAssembly(typeof(AppDbContext).Assembly,
            t => t.Namespace == "FuelStation.Infrastructure.Persistence.Configurations");
        // Covers only entity types already in the model at this point; types first added by the
        // module calls below are not covered.
        foreach (var e in builder.Model.GetEntityTypes()
            .Where(t => typeof(BaseEntity).IsAssignableFrom(t.ClrType)))
            builder.Entity(e.ClrType).Property(nameof(BaseEntity.RowVersion)).IsConcurrencyToken();
        // Modules run last, so their configuration can override the settings above.
        foreach (var m in _modules) m.ConfigureEntities(builder);
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // One timestamp is shared by every stamped entity and every ChangeLog row of this save.
        var now = DateTime.UtcNow;
        foreach (var e in ChangeTracker.Entries<BaseEntity>()
            .Where(x => x.State is EntityState.Added or EntityState.Modified)
            .ToList())
        {
            e.Entity.UpdatedAt = now;
            if (e.State == EntityState.Added) e.Entity.CreatedAt = now;
            // RowVersion is a concurrency token, so EF Core checks its original value on update.
            // For example, a row loaded at 3 is saved as 4 and updates only if the stored row is
            // still 3. Deleted entities are not bumped.
            e.Entity.RowVersion++;
        }

        // Runs after stamping so that the payloads carry the new times and RowVersion.
        RecordChangeLog(now);
        return base.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Her yazma operasyonu, aynı commit'te bir değişim kaydı üretir
    /// (offline-first çekirdek). Senkronize entity'ler için.</summary>
    private void RecordChangeLog(DateTime now)
    {
        // ToList is needed because ChangeLogs.Add below adds to the change tracker during the
        // loop.
        foreach (var e in ChangeTracker.Entries<BaseEntity>()
            .Where(x => x.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList())
        {
            var type = e.Entity.GetType();
            if (!SyncEntityCatalog.IsSyncable(type)) continue;
            // Only Added, Modified and Deleted reach here, so every other state maps to Update.
            var op = e.State switch
            {
                EntityState.Added => "Insert",
                EntityState.Deleted => "Delete",
                _ => "Update"
            };
            ChangeLogs.Add(new ChangeLog
            {
                Entity = SyncEntityCatalog.NameOf(type) ?? type.Name,
                EntityId = e.Entity.Id,
                Op = op,
                Payload = op == "Delete" ? null
                    : System.Text.Json.JsonSerializer.Serialize(e.Entity, type, SyncJson.Options),
                Seq = _sequenceProvider.Next(),
                SyncStatus = Domain.Enums.SyncStatus.Pending,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
    }
}
