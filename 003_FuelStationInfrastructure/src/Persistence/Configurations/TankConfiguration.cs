/*
 * Maps the Tank entity: decimal capacity and stock, its links to a fuel type, pumps and purchases,
 * and a rule of one tank per station and fuel type.
 */
using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Configurations;

public class TankConfiguration : IEntityTypeConfiguration<Tank>
{
    public void Configure(EntityTypeBuilder<Tank> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Capacity).HasPrecision(18, 3).IsRequired();
        // Precision (18, 3) keeps three decimal places, so a stock of 12345.678 is stored exactly;
        // a new tank starts at zero.
        builder.Property(x => x.Stock).HasPrecision(18, 3).IsRequired().HasDefaultValue(0m);

        // Restrict blocks deleting a fuel type that tanks still use.
        builder.HasOne(x => x.FuelType).WithMany(x => x.Tanks)
               .HasForeignKey(x => x.FuelTypeId).OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(x => x.Pumps).WithOne(x => x.Tank)
               .HasForeignKey(x => x.TankId).OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(x => x.Purchases).WithOne(x => x.Tank)
               .HasForeignKey(x => x.TankId).OnDelete(DeleteBehavior.Restrict);

        // فهرس فريد: محطة + وقود لا يتكرر الخزان
        builder.HasIndex(x => new { x.StationId, x.FuelTypeId }).IsUnique();
    }
}
