using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Tenant.Configurations;

/// <summary>
/// إعداد EF لجدول SyncIngestLogs: فهرس فريد على SourceChangeLogId لضمان عدم
/// تطبيق نفس التغيير من الموبايل مرّتين، وباقي الأعمدة بأطوال محدودة.
/// </summary>
public class SyncIngestLogConfiguration : IEntityTypeConfiguration<SyncIngestLog>
{
    /// <summary>
    /// SourceChangeLogId is unique, so inserting the same mobile change twice fails at the database
    /// and it is not applied again.
    /// </summary>
    public void Configure(EntityTypeBuilder<SyncIngestLog> builder)
    {
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Entity).HasMaxLength(100).IsRequired();
        builder.Property(x => x.Op).HasMaxLength(20).IsRequired();
        builder.Property(x => x.AppliedAt).IsRequired();

        // مفتاح منع التكرار: رقم التغيير القادم من الموبايل فريد في هذه المحطة
        builder.HasIndex(x => x.SourceChangeLogId).IsUnique();
        // فهرس مركّب للبحث عن سجلّات كيان معيّن
        builder.HasIndex(x => new { x.Entity, x.EntityId });
    }
}
