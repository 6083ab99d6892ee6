using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Configurations;

public class ChangeLogConfiguration : IEntityTypeConfiguration<ChangeLog>
{
    public void Configure(EntityTypeBuilder<ChangeLog> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Entity).HasMaxLength(100).IsRequired();
        // Entity and Op are required and length-capped, so longer values are rejected by the
        // database.
        builder.Property(x => x.Op).HasMaxLength(20).IsRequired();
        // Pending rows are read in Seq order.
        builder.HasIndex(x => x.Seq);
        builder.HasIndex(x => x.SyncStatus);
    }
}
