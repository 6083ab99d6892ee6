namespace FuelStation.Domain.Identity;

/// <summary>
/// A permission code (e.g. "Cycle.Manage") granted to roles through <see cref="RolePermission"/>.
/// </summary>
public class AppPermission
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Code { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Module { get; set; } = string.Empty;

    public ICollection<RolePermission> RolePermissions { get; private set; } = new List<RolePermission>();
}
