/*
 * Describes the current user and checks permission codes for them.
 */
namespace FuelStation.Application.Common.Interfaces;

public interface ICurrentUserService
{
    Guid? UserId { get; }
    string? UserName { get; }
    bool IsAuthenticated { get; }
    bool HasPermission(string permissionCode);
}
