namespace FuelStation.Application.Common.Exceptions;

/// <summary>
/// يُرمى حين يحاول المستخدم تنفيذ أي إجراء كتابي (أمر MediatR) بينما الترخيص منتهي (R11).
/// </summary>
public sealed class LicenseExpiredException : Exception
{
    /// <summary>
    /// Carries no data; the fixed message tells the user the app is read-only and where to renew.
    /// </summary>
    public LicenseExpiredException()
        : base("انتهت صلاحية الترخيص، لذا يعمل البرنامج حالياً للقراءة فقط ولا يمكن حفظ أي تعديل. افتح صفحة \"الترخيص\" من القائمة الجانبية لتجديده.")
    {
    }
}
