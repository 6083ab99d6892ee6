using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Configurations;

public class LicenseConfiguration : IEntityTypeConfiguration<License>
{
    public void Configure(EntityTypeBuilder<License> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Token).HasMaxLength(4000);
        builder.Property(x => x.Fingerprint).HasMaxLength(200);
        // This index is not unique, so a station can hold several licence rows.
        builder.HasIndex(x => x.StationId);
    }
}
