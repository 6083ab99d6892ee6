using FuelStation.Domain.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace FuelStation.Infrastructure.Persistence.Configurations;

public class RolePermissionConfiguration : IEntityTypeConfiguration<RolePermission>
{
    public void Configure(EntityTypeBuilder<RolePermission> builder)
    {
        // The composite key lets a permission be granted to a role only once. Deleting the
        // permission removes the link.
        builder.HasKey(x => new { x.RoleId, x.PermissionId });

        builder.HasOne(x => x.Permission).WithMany(x => x.RolePermissions)
               .HasForeignKey(x => x.PermissionId).OnDelete(DeleteBehavior.Cascade);
    }
}
