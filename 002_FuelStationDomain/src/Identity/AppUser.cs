using Microsoft.AspNetCore.Identity;

namespace FuelStation.Domain.Identity;

/// <summary>
/// Application user. Guid keys, matching <see cref="AppRole"/>.
/// </summary>
public class AppUser : IdentityUser<Guid>
{
    public string FullName { get; set; } = string.Empty;

    /// <summary>
    /// Active by default; an inactive user cannot sign in.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public ICollection<AppUserRole> UserRoles { get; private set; } = new List<AppUserRole>();
}
