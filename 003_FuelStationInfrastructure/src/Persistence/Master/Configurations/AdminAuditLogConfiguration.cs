using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Master.Configurations;

/// <summary>
/// Persisted configuration for the master audit log (master-DB I/O hardening).
/// Creation time and target station become indexed lookup columns;
/// Details is bounded so it fits in NVARCHAR(2000).
/// </summary>
public class AdminAuditLogConfiguration : IEntityTypeConfiguration<AdminAuditLog>
{
    public void Configure(EntityTypeBuilder<AdminAuditLog> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.AdminEmail).HasMaxLength(256).IsRequired();
        builder.Property(x => x.Action).HasMaxLength(100).IsRequired();
        // Details longer than 2000 characters fail on save, so callers must trim the text before
        // writing it.
        builder.Property(x => x.Details).HasMaxLength(2000);
        builder.Property(x => x.Ip).HasMaxLength(64);

        // These indexes serve lookups by time range and by target station. TargetStationId has no
        // foreign key, so log rows outlive deleted stations.
        builder.HasIndex(x => x.CreatedAt);
        builder.HasIndex(x => x.TargetStationId);
    }
}
