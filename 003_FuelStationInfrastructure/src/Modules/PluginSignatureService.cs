using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FuelStation.Shared.Plugins;

namespace FuelStation.Infrastructure.Modules;

/// <summary>
/// مدقّق توقيعات الإضافات الخارجية (RSA PKCS#1 SHA-256).
/// يُنظَر إليه كجزء من طبقة الثقة في `ModuleLoader`: لا تُحمَّل أي إضافة لم يُوقَّع
/// ملفُها بمفتاح ناشر مُدرَج في قائمة الثقة.
/// </summary>
public static class PluginSignatureService
{
    /// <summary>تُحسب بصمة SHA-256 للملف كما هو على القرص.</summary>
    public static string ComputeFileSha256(string filePath)
    {
        using var fs = File.OpenRead(filePath);
        var hash = SHA256.HashData(fs);
        // Lowercase hex, 64 characters for a 32-byte hash.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>The same lowercase SHA-256 hex, over bytes already read into memory.</summary>
    public static string ComputeSha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>يتحقق من التوقيع على بيان التغليف (RSA PKCS#1 v1.5 + SHA-256).</summary>
    public static bool VerifySignature(PluginPackageManifest manifest, string publisherPublicKeyPem)
    {
        try
        {
            // The payload must be rebuilt from exactly the same fields, in the same order, as Sign
            // uses, or verification fails.
            var payload = BuildSignedPayload(
                manifest.Id, manifest.Version, manifest.AssemblyFileName,
                manifest.FileSha256, manifest.PublisherId);
            // Malformed base64, a bad PEM or a null field all throw, and the catch below turns
            // every such case into false.
            var sigBytes = Convert.FromBase64String(manifest.Signature);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(NormalizePem(publisherPublicKeyPem));
            return rsa.VerifyData(payload, sigBytes,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false; // التوقيع المعطوب يُرفض
        }
    }

    /// <summary>يُنشئ توقيعًا (لأداة الناشر وليس لأي سياق إنتاج).</summary>
    public static string Sign(string privateKeyPem,
        string id, string version, string assemblyFileName, string fileSha256, string publisherId)
    {
        var payload = BuildSignedPayload(id, version, assemblyFileName, fileSha256, publisherId);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(NormalizePem(privateKeyPem));
        var sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(sig);
    }

    private static byte[] BuildSignedPayload(string id, string version, string assemblyFileName,
        string fileSha256, string publisherId)
    {
        // النص المُوقَّع = JSON حتمي يضم كل ما يجب أن يبقى صحيحًا
        var text = JsonSerializer.Serialize(new { id, version, assemblyFileName, fileSha256, publisherId });
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// ينقّي مفتاح PEM من BOM ومن المسافات الزائدة، ويُسوّي نهايات الأسطر،
    /// ويُزيل الأسطر الفارغة التي غالبًا ما تأتي من نسخ المفتاح إلى ملفات الإعدادات.
    /// </summary>
    private static string NormalizePem(string pem)
    {
        // Only leading BOM, zero-width space and spaces are trimmed here; per-line trimming below
        // takes care of the rest.
        pem = pem.TrimStart('\uFEFF', '\u200B', ' ');
        pem = pem.Replace("\r\n", "\n").Replace("\r", "\n");
        // نقلّم كل سطر ونزيل الأسطر الفارغة
        var lines = pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
        return string.Join("\n", lines);
    }
}
