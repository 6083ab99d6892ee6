namespace FuelStation.Domain.Identity;

/// <summary>
/// Join entity linking an <see cref="AppRole"/> to an <see cref="AppPermission"/>.
/// </summary>
public class RolePermission
{
    public Guid RoleId { get; set; }

    /// <summary>
    /// RoleId together with PermissionId identifies the link.
    /// </summary>
    public Guid PermissionId { get; set; }

    public AppRole Role { get; set; } = null!;

    public AppPermission Permission { get; set; } = null!;
}
