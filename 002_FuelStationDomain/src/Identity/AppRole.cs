using Microsoft.AspNetCore.Identity;

namespace FuelStation.Domain.Identity;

/// <summary>
/// User role. Uses Guid keys with IdentityRole directly
/// (no BaseEntity) to match ASP.NET Core Identity conventions.
/// </summary>
public class AppRole : IdentityRole<Guid>
{
    /// <summary>
    /// Extra field beyond the Identity role. It defaults to empty so it is never null.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    // Navigation collections declared for EF Core configuration.
    public ICollection<AppUserRole> UserRoles { get; private set; } = new List<AppUserRole>();

    /// <summary>
    /// The setter is private, so the collection is only filled in place, never replaced.
    /// </summary>
    public ICollection<RolePermission> RolePermissions { get; private set; } = new List<RolePermission>();

    public AppRole()
    {
    }

    /// <summary>
    /// Passes the role name to the Identity base constructor.
    /// </summary>
    public AppRole(string name) : base(name)
    {
    }
}
