/*
 * Maps station tenants in the master database with a required, bounded name and code and a
 * required provisioning time.
 */
using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Master.Configurations;

public class StationTenantConfiguration : IEntityTypeConfiguration<StationTenant>
{
    public void Configure(EntityTypeBuilder<StationTenant> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Name).HasMaxLength(200).IsRequired();
        builder.Property(x => x.Code).HasMaxLength(50).IsRequired();
        builder.Property(x => x.ProvisionedAt).IsRequired();
        // The database never generates Id, so callers must set it before inserting.
        builder.Property(x => x.Id).ValueGeneratedNever();
        builder.HasIndex(x => x.Code).IsUnique();
    }
}
