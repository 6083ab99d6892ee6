/*
 * Maps master-database license records, each tied to one station tenant and removed along with it.
 */
using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Master.Configurations;

public class StationLicenseRecordConfiguration : IEntityTypeConfiguration<StationLicenseRecord>
{
    public void Configure(EntityTypeBuilder<StationLicenseRecord> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Token).HasMaxLength(4000);
        builder.Property(x => x.Fingerprint).HasMaxLength(200);

        builder.HasOne<StationTenant>()
            .WithMany()
            .HasForeignKey(x => x.StationTenantId)
            .OnDelete(DeleteBehavior.Cascade);

        // The unique index allows at most one license record per tenant, so a second insert for
        // the same station fails.
        builder.HasIndex(x => x.StationTenantId).IsUnique();
    }
}
