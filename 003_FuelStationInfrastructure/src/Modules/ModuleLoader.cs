using System.Reflection;
using FuelStation.Shared.Plugins;
using Microsoft.Extensions.Logging;

namespace FuelStation.Infrastructure.Modules;

/// <summary>
/// يحمّل ملفات منشأة في run-time من مجلد الإضافات.
/// 
/// كل إضافة خارجية (أي ليست IsFirstParty) يجب أن تأتي مع بيان تغليف
/// موقَّع (manifest JSON + توقيع RSA) مُتحقَّق منه قبل تحميلها:
/// ١. الناشر (PublisherId) يجب أن يكون موجودًا في قائمة الثقة غير مُلغى.
/// ٢. بصمة SHA-256 للملف يجب أن تطابق ما هو مُسجَّل في البيان
///    (حماية من استبدال الملف بعد التوقيع).
/// ٣. التوقيع الرقمي (RSA PKCS#1-SHA256) يجب أن ينجح بمفتاح الناشر العام.
/// فقط بعد نجاح هذه الطبقات الثلاث تُحمَّل الإضافة في السياق.
/// 
/// الإضافات بلا بيان موقَّع تُقبل فقط عند تفعيل وضع التطوير
/// وبشرط أن تكون مُعلَّمة IsFirstParty=true.
/// </summary>
public sealed class ModuleLoader
{
    private readonly string _pluginsDirectory;
    private readonly PluginTrustStore _trustStore;
    private readonly bool _allowUnsignedLegacyPlugins;
    private readonly ILogger<ModuleLoader> _logger;
    private readonly List<IModule> _loaded = new();
    private readonly List<PluginLoadAuditEntry> _audit = new();

    public ModuleLoader(
        string pluginsDirectory,
        PluginTrustStore trustStore,
        bool allowUnsignedLegacyPlugins,
        ILogger<ModuleLoader> logger)
    {
        _pluginsDirectory = pluginsDirectory;
        _trustStore = trustStore;
        _allowUnsignedLegacyPlugins = allowUnsignedLegacyPlugins;
        _logger = logger;
    }

    /// <summary>سجل التدقيق لآخر عملية تحميل.</summary>
    public IReadOnlyList<PluginLoadAuditEntry> LastAuditTrail => _audit;

    public IReadOnlyList<IModule> LoadAll()
    {
        // Each call resets both lists, so LastAuditTrail only covers the latest run and earlier
        // results are lost.
        _loaded.Clear();
        _audit.Clear();

        if (!Directory.Exists(_pluginsDirectory))
        {
            _logger.LogInformation("مجلد الإضافات غير موجود: {Path}", _pluginsDirectory);
            return _loaded;
        }

        // Only top-level *.dll files are scanned; DLLs in subfolders are never considered.
        foreach (var dll in Directory.GetFiles(_pluginsDirectory, "*.dll", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(dll);
            // One failing plugin is recorded as rejected and the loop goes on to the next file
            // instead of aborting the whole run.
            try
            {
                LoadOne(dll, fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "فشل تحميل الإضافة: {File}", dll);
                _audit.Add(new PluginLoadAuditEntry
                {
                    FileName = fileName,
                    Accepted = false,
                    Reason = $"استثناء غير متوقّع أثناء التحميل: {ex.Message}"
                });
            }
        }

        return _loaded;
    }

    private void LoadOne(string dllPath, string fileName)
    {
        // The manifest sits beside the DLL: "Foo.dll" pairs with "Foo.manifest.json".
        var manifestPath = Path.ChangeExtension(dllPath, null) + ".manifest.json";

        // ── مسار الإضافات بلا توقيع: يُقبل فقط في وضع التطوير
        if (!File.Exists(manifestPath))
        {
            LoadLegacyUnsigned(dllPath, fileName);
            return;
        }

        // ── مسار الإضافات الموقَّعة: تحقُّق ← تحميل
        PluginPackageManifest? pkg;
        try
        {
            var json = File.ReadAllText(manifestPath);
            pkg = System.Text.Json.JsonSerializer.Deserialize<PluginPackageManifest>(json)
                  ?? throw new InvalidOperationException("بيان فارغ");
        }
        catch (Exception ex)
        {
            Reject(fileName, $"تعذّر قراءة بيان التغليف الموقَّع: {ex.Message}");
            return;
        }

        // خطوة ١: الناشر في قائمة الثقة
        if (!_trustStore.TryGetTrusted(pkg.PublisherId, out var publicKeyPem))
        {
            Reject(fileName, $"الناشر '{pkg.PublisherId}' غير موجود في قائمة الثقة أو مُلغى.", pkg.PublisherId, pkg.Id, pkg.Version);
            return;
        }

        // خطوة ٢: بصمة الملف
        // The file is read once: these bytes are hashed and the same bytes are loaded below, so
        // the signed manifest is tied to exactly what runs. The hex compare ignores case because
        // ComputeSha256 emits lowercase.
        var dllBytes = File.ReadAllBytes(dllPath);
        var actualSha = PluginSignatureService.ComputeSha256(dllBytes);
        if (!string.Equals(actualSha, pkg.FileSha256, StringComparison.OrdinalIgnoreCase))
        {
            Reject(fileName, "بصمة الملف الفعلية لا تطابق ما وُقِّع عليه — قد يكون الملف استُبدل بعد التوقيع.", pkg.PublisherId, pkg.Id, pkg.Version);
            return;
        }

        // خطوة ٣: التوقيع الرقمي
        if (!PluginSignatureService.VerifySignature(pkg, publicKeyPem))
        {
            Reject(fileName, "التوقيع الرقمي غير صحيح.", pkg.PublisherId, pkg.Id, pkg.Version);
            return;
        }

        // ── كل الطبقات ناجحة: تحميل `IModule` من الملف
        var ctx = new System.Runtime.Loader.AssemblyLoadContext(
            System.IO.Path.GetFileNameWithoutExtension(dllPath), isCollectible: true);

        var asm = ctx.LoadFromStream(new MemoryStream(dllBytes));
        var moduleTypes = asm.GetExportedTypes()
            .Where(t => !t.IsAbstract && typeof(IModule).IsAssignableFrom(t));

        var anyLoaded = false;
        foreach (var t in moduleTypes)
        {
            // Types without a public parameterless constructor make CreateInstance throw, and
            // LoadAll records that as a rejection of the whole file.
            if (Activator.CreateInstance(t) is not IModule m) continue;

            // تحقُّق آخر: تطابق الهوية والإصدار بين البيان والكود المحمَّل
            if (!string.Equals(m.Manifest.Id, pkg.Id, StringComparison.Ordinal)
                || !string.Equals(m.Manifest.Version.ToString(), pkg.Version, StringComparison.Ordinal))
            {
                Reject(fileName,
                    $"عدم تطابق الهوية: البيان الموقَّع يخصّ {pkg.Id} v{pkg.Version}، " +
                    $"لكن الكود المحمَّل يبلّغ {m.Manifest.Id} v{m.Manifest.Version}.",
                    pkg.PublisherId, pkg.Id, pkg.Version);
                continue;
            }

            _loaded.Add(m);
            anyLoaded = true;
            _logger.LogInformation("تحميل إضافة موقَّعة: {Name} v{Version} (الناشر: {Publisher})",
                m.Manifest.DisplayName, m.Manifest.Version, pkg.PublisherId);
        }

        // A file with no matching IModule type, or where every type was rejected, gets no accepted
        // audit entry, and its load context is unloaded.
        if (anyLoaded)
        {
            _audit.Add(new PluginLoadAuditEntry
            {
                FileName = fileName,
                Accepted = true,
                Reason = $"موقّعة بصلاحية — الناشر: {pkg.PublisherId}",
                PublisherId = pkg.PublisherId,
                PluginId = pkg.Id,
                Version = pkg.Version
            });
        }
        else ctx.Unload();
    }

    // مسار الإضافات بلا توقيع: يُقبل فقط في وضع التطوير وللإضافات المُعلَّمة IsFirstParty.
    private void LoadLegacyUnsigned(string dllPath, string fileName)
    {
        // Without the unsigned-plugin switch, a DLL that has no manifest is always rejected.
        if (!_allowUnsignedLegacyPlugins)
        {
            Reject(fileName,
                "لا يوجد بيان تغليف موقَّع (.manifest.json) مرافق، ووضع التطوير غير الموقَّع معطَّل.");
            return;
        }

        var ctx = new System.Runtime.Loader.AssemblyLoadContext(
            System.IO.Path.GetFileNameWithoutExtension(dllPath), isCollectible: true);

        var asm = ctx.LoadFromAssemblyPath(dllPath);
        var moduleTypes = asm.GetExportedTypes()
            .Where(t => !t.IsAbstract && typeof(IModule).IsAssignableFrom(t));

        foreach (var t in moduleTypes)
        {
            if (Activator.CreateInstance(t) is not IModule m) continue;

            // Even with the switch on, only modules reporting IsFirstParty are loaded; others are
            // rejected one by one.
            if (!m.Manifest.IsFirstParty)
            {
                Reject(fileName, "غير موقّعة وغير مُعلَّمة IsFirstParty — رُفضت.");
                continue;
            }

            _loaded.Add(m);
            _logger.LogWarning("⚠ تحميل إضافة بلا توقيع رقمي (وضع التطوير فقط): {Name} v{Version}",
                m.Manifest.DisplayName, m.Manifest.Version);

            // Unlike the signed path, one accepted audit entry is written for each loaded module,
            // not one for each file.
            _audit.Add(new PluginLoadAuditEntry
            {
                FileName = fileName,
                Accepted = true,
                Reason = "⚠ وضع التطوير: تحميل بلا توقيع رقمي (IsFirstParty)",
                PluginId = m.Manifest.Id,
                Version = m.Manifest.Version.ToString()
            });
        }
    }

    /// <summary>
    /// The optional identity fields stay null when rejection happens before a manifest is read.
    /// </summary>
    private void Reject(string fileName, string reason,
        string? publisherId = null, string? id = null, string? version = null)
    {
        _logger.LogWarning("رفض تحميل الإضافة {File}: {Reason}", fileName, reason);
        _audit.Add(new PluginLoadAuditEntry
        {
            FileName = fileName,
            Accepted = false,
            Reason = reason,
            PublisherId = publisherId,
            PluginId = id,
            Version = version
        });
    }
}
