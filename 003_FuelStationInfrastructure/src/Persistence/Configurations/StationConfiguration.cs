/*
 * Maps the Station entity for Entity Framework Core: its key, length limits and database defaults
 * for its settings, and three one-to-many links to child rows that point back through StationId.
 */
using FuelStation.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Configurations;

public class StationConfiguration : IEntityTypeConfiguration<Station>
{
    public void Configure(EntityTypeBuilder<Station> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Name).HasMaxLength(200).IsRequired();
        // Currency holds at most ten characters; when an insert leaves it unset, the database
        // fills in "IQD".
        builder.Property(x => x.Currency).HasMaxLength(10).IsRequired().HasDefaultValue("IQD");
        builder.Property(x => x.CycleType).IsRequired();
        builder.Property(x => x.DeductAdvancesFromProfit).IsRequired().HasDefaultValue(true);
        builder.Property(x => x.IsOpen).IsRequired().HasDefaultValue(true);

        // أوقات عمل المحطة (اختياري)
        builder.Property(x => x.OpeningTime);
        builder.Property(x => x.ClosingTime);

        // إحداثيات المحطة (اختياري)
        builder.Property(x => x.Latitude);
        builder.Property(x => x.Longitude);

        // Restrict on all three links means a station cannot be deleted while fuel-availability
        // rows, tanks or accounting cycles still refer to it.
        builder.HasMany(x => x.FuelAvailability).WithOne(x => x.Station)
               .HasForeignKey(x => x.StationId).OnDelete(DeleteBehavior.Restrict);
        builder.HasMany(x => x.Tanks).WithOne(x => x.Station)
               .HasForeignKey(x => x.StationId).OnDelete(DeleteBehavior.Restrict);
        builder.HasMany(x => x.AccountingCycles).WithOne(x => x.Station)
               .HasForeignKey(x => x.StationId).OnDelete(DeleteBehavior.Restrict);
    }
}
