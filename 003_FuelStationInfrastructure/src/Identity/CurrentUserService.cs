using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Infrastructure.Identity;

/// <summary>
/// هوية المستخدم النشط — حالة عملية واحدة تُحدَّث عند تسجيل الدخول/الخروج،
/// وتُستهلَك في أي خدمة application تحتاج هوية الفاعل.
/// قبل أي مصادقة تكون مجموعة الصلاحيات فارغة ولا يوجد مستخدم.
/// </summary>
public sealed class CurrentUserService : ICurrentUserService
{
    private readonly object _lock = new();
    /// <summary>
    /// Codes compare case-insensitively; the set is replaced, never mutated, on every sign-in or
    /// sign-out.
    /// </summary>
    private HashSet<string> _permissionCodes = new(StringComparer.OrdinalIgnoreCase);

    public Guid? UserId { get; private set; }

    public string? UserName { get; private set; }

    public bool IsAuthenticated => UserId.HasValue;

    /// <summary>تُستدعى عند نجاح تسجيل الدخول مع رموز الصلاحيات المحسوبة للمستخدم.</summary>
    public void SignIn(Guid userId, string userName, IEnumerable<string> permissionCodes)
    {
        lock (_lock)
        {
            UserId = userId;
            UserName = userName;
            // The permission codes are copied into a new set, so later changes to the caller's
            // collection have no effect.
            _permissionCodes = new HashSet<string>(permissionCodes, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>تُستدعى عند الخروج.</summary>
    public void SignOut()
    {
        lock (_lock)
        {
            UserId = null;
            UserName = null;
            _permissionCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public bool HasPermission(string permissionCode)
    {
        lock (_lock)
        {
            // The lock keeps a check from running partway through a sign-in or sign-out.
            return _permissionCodes.Contains(permissionCode);
        }
    }
}
