using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Master.Configurations;

/// <summary>
/// Persisted configuration for the mobile access log. DeviceInfo is bounded (it comes
/// from an attacker-controllable User-Agent and is displayed in the master panel); the
/// (station, time) index keeps the per-station recent view cheap as the table grows.
/// </summary>
public class MobileAccessLogConfiguration : IEntityTypeConfiguration<MobileAccessLog>
{
    public void Configure(EntityTypeBuilder<MobileAccessLog> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Username).HasMaxLength(100).IsRequired();
        // A DeviceInfo longer than 500 characters is rejected at save, so the value must be
        // truncated before it is stored.
        builder.Property(x => x.DeviceInfo).HasMaxLength(500);
        builder.Property(x => x.Ip).HasMaxLength(64);

        // StationTenantId leads the index, so per-station queries ordered by CreatedAt can seek
        // and scan it. A query by time alone cannot use this index.
        builder.HasIndex(x => new { x.StationTenantId, x.CreatedAt });
    }
}
