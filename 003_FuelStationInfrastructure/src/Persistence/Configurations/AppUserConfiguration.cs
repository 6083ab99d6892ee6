using FuelStation.Domain.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Configurations;

public class AppUserConfiguration : IEntityTypeConfiguration<AppUser>
{
    public void Configure(EntityTypeBuilder<AppUser> builder)
    {
        builder.Property(x => x.FullName).HasMaxLength(200).IsRequired();
        builder.Property(x => x.IsActive).IsRequired().HasDefaultValue(true);

        // The join rows are the Identity user-role table itself, so the navigation reuses its keys.
        builder.HasMany(x => x.UserRoles).WithOne(x => x.User)
               .HasForeignKey(x => x.UserId).IsRequired();
    }
}
