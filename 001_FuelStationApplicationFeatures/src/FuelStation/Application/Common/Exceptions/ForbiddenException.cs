namespace FuelStation.Application.Common.Exceptions;

/// <summary>
/// يُرمى حين يحاول المستخدم تنفيذ إجراء لا يملك الصلاحية المطلوبة
/// (راجع <see cref="Interfaces.IRequirePermission"/>).
/// </summary>
public sealed class ForbiddenException : Exception
{
    /// <summary>رمز الصلاحية المطلوبة (مثل "Partner.Manage") للاستخدام في السجلّات.</summary>
    public string RequiredPermission { get; }

    /// <summary>
    /// The message shows the code to the user; RequiredPermission keeps it alone for logs.
    /// </summary>
    public ForbiddenException(string requiredPermission)
        : base($"ليس لديك صلاحية لتنفيذ هذا الإجراء (الصلاحية المطلوبة: {requiredPermission}). تواصل مع مدير النظام إذا كنت بحاجة لهذه الصلاحية.")
    {
        RequiredPermission = requiredPermission;
    }
}
