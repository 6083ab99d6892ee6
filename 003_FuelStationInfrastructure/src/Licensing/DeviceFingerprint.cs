using System.Security.Cryptography;
using System.Text;

namespace FuelStation.Infrastructure.Licensing;

/// <summary>
/// بصمة جهاز محلية تعتمد على خصائص مستقرة للجهاز من الـ OS
/// (اسم الحاسب + المجال + رقم مسلسل قرص النظام) بدل تخزين عشوائي، بحيث تبقى ثابتة بين
/// إعادة تشغيل البرنامج دون الحاجة لملف إعداد إضافي. لا تحمل أي سياسة اشتراك/تفعيل —
/// مجرد معرف مادي مجزَّأ (SHA-256، 16 hex) للمطابقة.
/// </summary>
public static class DeviceFingerprint
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string rootPath, System.Text.StringBuilder? volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        System.Text.StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);

    public static string Compute()
    {
        uint volumeSerial = 0;
        try
        {
            // The returned bool is ignored, so on failure or a missing drive the serial stays 0
            // and the fingerprint still computes.
            GetVolumeInformation("C:\\", null, 0, out volumeSerial, out _, out _, null, 0);
        }
        catch
        {
            // احتياطي — نكمل بدون الرقم المسلسل إن فشل الاستدعاء (لا يجب أن يمنع التشغيل).
        }

        // Renaming the machine, changing the domain or reformatting C: changes the fingerprint and
        // invalidates activation codes bound to it.
        var raw = $"{Environment.MachineName}|{Environment.UserDomainName}|{volumeSerial:X8}";
        using var sha = SHA256.Create();
        // Keeps the first 16 hex characters, which is 64 bits of the hash, in upper case.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))[..16];
    }
}
