/*
 * Builds the master database model on ASP.NET Core Identity with Guid keys and custom user, role
 * and user-role types, and adds sets for tenants, connection strings, licenses, credentials, logs
 * and permissions. Model building runs in three steps. It first applies the shared identity and
 * permission configurations explicitly. It then applies every configuration class in the master
 * configurations namespace. Last, it marks RowVersion as a concurrency token on each entity
 * deriving from BaseEntity.
 */
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure.Persistence.Configurations;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Persistence.Master;

/// <summary>
/// The master / control-plane database context. Holds identity, tenant registry,
/// license registry, and control-plane settings — never per-station fuel data.
/// </summary>
public class MasterDbContext : IdentityDbContext<AppUser, AppRole, Guid,
    IdentityUserClaim<Guid>, AppUserRole, IdentityUserLogin<Guid>,
    IdentityRoleClaim<Guid>, IdentityUserToken<Guid>>
{
    public MasterDbContext(DbContextOptions<MasterDbContext> options) : base(options) { }

    /// <summary>
    /// These expression-bodied properties call Set on each access; no DbSet is kept in a field.
    /// </summary>
    public DbSet<StationTenant> StationTenants => Set<StationTenant>();
    public DbSet<StationConnectionString> StationConnectionStrings => Set<StationConnectionString>();
    public DbSet<StationLicenseRecord> StationLicenseRecords => Set<StationLicenseRecord>();
    public DbSet<StationApiCredential> StationApiCredentials => Set<StationApiCredential>();
    public DbSet<AdminAuditLog> AdminAuditLogs => Set<AdminAuditLog>();
    public DbSet<MobileAccessLog> MobileAccessLogs => Set<MobileAccessLog>();
    public DbSet<AppPermission> Permissions => Set<AppPermission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Identity's base model is built first so that the explicit configurations below can
        // refine its user and role tables.
        base.OnModelCreating(builder);

        builder.ApplyConfiguration(new AppUserConfiguration());
        builder.ApplyConfiguration(new AppRoleConfiguration());
        builder.ApplyConfiguration(new AppPermissionConfiguration());
        builder.ApplyConfiguration(new RolePermissionConfiguration());

        // Master-only tables; Identity tables come from Identity configurations
        builder.ApplyConfigurationsFromAssembly(typeof(MasterDbContext).Assembly,
            type => type.Namespace == "FuelStation.Infrastructure.Persistence.Master.Configurations");

        // Optimistic concurrency token for every BaseEntity.
        foreach (var entity in builder.Model.GetEntityTypes()
                     .Where(t => typeof(BaseEntity).IsAssignableFrom(t.ClrType)))
        {
            // This runs last so it covers entity types added by every configuration above. Saving
            // an update whose RowVersion no longer matches the stored value throws a concurrency
            // exception.
            builder.Entity(entity.ClrType).Property(nameof(BaseEntity.RowVersion)).IsConcurrencyToken();
        }
    }
}
