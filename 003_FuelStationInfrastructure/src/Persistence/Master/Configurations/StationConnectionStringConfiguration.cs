/*
 * Maps per-station connection strings in the master database: required, bounded server and
 * database names, a required encrypted string, and a link to the owning station tenant.
 */
using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Master.Configurations;

public class StationConnectionStringConfiguration : IEntityTypeConfiguration<StationConnectionString>
{
    public void Configure(EntityTypeBuilder<StationConnectionString> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Server).HasMaxLength(300).IsRequired();
        builder.Property(x => x.Database).HasMaxLength(200).IsRequired();
        builder.Property(x => x.EncryptedConnectionString).IsRequired();

        // Deleting a tenant cascades to its rows; one tenant may own many of them.
        builder.HasOne<StationTenant>()
            .WithMany()
            .HasForeignKey(x => x.StationTenantId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(x => x.StationTenantId);
    }
}
