using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// An account of the mobile app, optionally linked to a partner.
/// </summary>
public class MobileUser : BaseEntity
{
    public string Username { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string PasswordHash { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public Guid? PartnerId { get; set; }
}
