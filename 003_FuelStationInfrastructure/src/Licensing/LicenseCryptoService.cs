using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FuelStation.Infrastructure.Licensing;

/// <summary>
/// تشفير الـ license بـ RSA: مفتاح عام مدمَج في التطبيق فقط للتحقق من توقيع
/// رموز التفعيل، ومفتاح خاص يعيش خارج التوزيع فقط لتوقيعها.
/// </summary>
public static class LicenseCryptoService
{
    /// <summary>
    /// المفتاح العام من زوج RSA-2048. المفتاح الخاص لا يظهر في هذا الملف ولا في توزيع البرنامج.
    /// استبدال هذه القيمة بزوج جديد يُبطل كل الرموز الموقَّعة بالمفتاح القديم.
    /// </summary>
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAnrClKUZDgFlkABaR3pU5
        V/E6YfXIT1phlSO/P1aJ67C8EqNdfVixmj0iKaCXYhmQeYWOsq2epHZPXewAyLFd
        /IJ+mH0p5+Zqf3qGTMrvazCjJ27uyss1+3M2WjoLszsjd9eKMWIQKEHeHVPffmHG
        XFAiVl3dHlRuo6bYYRPj+7fLxozahifg/i9TNmr51zjVr3ObgqsDNhe8FZo8KMZ4
        dJxPBjfxUT6iXtt/mU0dVKahrv6Z8Zke5liHErQWxmQIYMiANI+t9rlj3FkHi/FO
        Bcg+AVSpEh6ZzN9jBUjVop/tSCRUcnFwnB9aJaL22kOwFx3Q34Vwr0W4P5pCG8DN
        IQIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>تركيب كود الطلب الظاهر للمستخدم (`stationId + fingerprint + تاريخ اليوم`).</summary>
    public static string GenerateRequestCode(Guid stationId, string fingerprint)
    {
        var payload = JsonSerializer.Serialize(new
        {
            stationId = stationId.ToString(),
            fingerprint,
            requestedAt = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd"),
        });
        // Padding is removed and dashes are inserted every 5 characters, e.g. "eyJzdGF0" becomes
        // "eyJzd-GF0"; this code is for display and is never decoded here.
        return FormatInGroups(Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).Replace("=", ""), 5);
    }

    /// <summary>
    /// التحقق من توقيع رمز التفعيل (المُوقَّع بالمفتاح الخاص) ومن مطابقته للمحطة والجهاز.
    /// يُرجع تاريخ نهاية الترخيص عند النجاح فقط — يرمي <see cref="InvalidOperationException"/>
    /// برسالة عربية صالحة للعرض المباشر عند أي خلل.
    /// </summary>
    public static DateOnly VerifyActivationCode(string activationCode, Guid stationId, string fingerprint)
    {
        // The format is base64url(payload) + "." + base64url(signature), as built by
        // CreateActivationCode.
        var parts = activationCode.Trim().Split('.');
        if (parts.Length != 2)
        {
            throw new InvalidOperationException("تنسيق رمز التفعيل غير صحيح.");
        }

        // Malformed base64 throws FormatException rather than InvalidOperationException with a
        // display message.
        var payloadBytes = Base64UrlDecode(parts[0]);
        var signature = Base64UrlDecode(parts[1]);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        // The signature is checked before the JSON is parsed, so unsigned content never reaches
        // the field comparisons.
        if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new InvalidOperationException("التوقيع الرقمي للرمز غير صحيح.");
        }

        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
        var root = doc.RootElement;
        var codeStationId = root.GetProperty("stationId").GetString();
        var codeFingerprint = root.GetProperty("fingerprint").GetString();
        // A missing field throws KeyNotFoundException from GetProperty, not
        // InvalidOperationException.
        var expiresAtStr = root.GetProperty("expiresAt").GetString();

        if (!string.Equals(codeStationId, stationId.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("رمز التفعيل مخصَّص لمحطة مختلفة.");
        }

        if (!string.Equals(codeFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("رمز التفعيل مخصَّص لجهاز مختلف.");
        }

        var expiresAt = DateOnly.ParseExact(expiresAtStr!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A code expiring today is still accepted; it fails only from the next day onward.
        if (expiresAt < DateOnly.FromDateTime(DateTime.Today))
        {
            throw new InvalidOperationException("رمز التفعيل منتهي الصلاحية.");
        }

        return expiresAt;
    }

    private static string FormatInGroups(string s, int groupSize)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (i > 0 && i % groupSize == 0)
            {
                sb.Append('-');
            }

            sb.Append(s[i]);
        }

        return sb.ToString();
    }

    private static byte[] Base64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 is not padded and makes FromBase64String throw.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }

        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// توليد رمز تفعيل موقَّع — لا يُستدعى من واجهة المستخدم؛ مخصَّص لأداة الإدارة
    /// التي تحفظ المفتاح الخاص خارج المشروع.
    /// </summary>
    public static string CreateActivationCode(string privateKeyPem, Guid stationId, string fingerprint, DateOnly expiresAt)
    {
        var payload = JsonSerializer.Serialize(new
        {
            stationId = stationId.ToString(),
            fingerprint,
            requestedAt = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd"),
            expiresAt = expiresAt.ToString("yyyy-MM-dd"),
        });
        var payloadBytes = Encoding.UTF8.GetBytes(payload);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var signature = rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // These two parts match the format that VerifyActivationCode splits on '.'.
        return Base64UrlEncode(payloadBytes) + "." + Base64UrlEncode(signature);
    }

    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
