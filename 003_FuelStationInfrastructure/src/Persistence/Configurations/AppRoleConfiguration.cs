using FuelStation.Domain.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Configurations;

public class AppRoleConfiguration : IEntityTypeConfiguration<AppRole>
{
    public void Configure(EntityTypeBuilder<AppRole> builder)
    {
        builder.Property(x => x.Description).HasMaxLength(500);

        builder.HasMany(x => x.UserRoles).WithOne(x => x.Role)
               .HasForeignKey(x => x.RoleId).IsRequired();

        // Deleting a role removes its permission links. Every UserRole row must point to a role.
        builder.HasMany(x => x.RolePermissions).WithOne(x => x.Role)
               .HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
    }
}
