using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Infrastructure.Identity;

/// <summary>
/// بديل بلا هوية يمنح كل الصلاحيات: لا مستخدم، غير مصادَق، و<see cref="HasPermission"/> يعيد
/// <c>true</c> دائماً.
/// </summary>
public sealed class PermissiveCurrentUserService : ICurrentUserService
{
    public Guid? UserId => null;

    public string? UserName => null;

    public bool IsAuthenticated => false;

    /// <summary>
    /// Every check passes even though IsAuthenticated is false, so no permission gate blocks
    /// anything when this implementation is registered.
    /// </summary>
    public bool HasPermission(string permissionCode) => true;
}
