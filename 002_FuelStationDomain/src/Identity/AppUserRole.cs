using Microsoft.AspNetCore.Identity;

namespace FuelStation.Domain.Identity;

/// <summary>
/// Join entity linking an <see cref="AppUser"/> to an <see cref="AppRole"/>.
/// </summary>
public class AppUserRole : IdentityUserRole<Guid>
{
    /// <summary>
    /// Both navigations are marked non-null but start as null until loaded.
    /// </summary>
    public AppUser User { get; set; } = null!;

    public AppRole Role { get; set; } = null!;
}
