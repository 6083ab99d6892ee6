using System;
using System.Text.Json;
using FuelStation.Shared.Plugins;
using Microsoft.Extensions.Logging;

namespace FuelStation.Infrastructure.Modules;

/// <summary>
/// قائمة الثقة بناشري الإضافات الخارجية.
/// تُحمل من ملف JSON يضم مفاتيح ناشرين معتمدين + مُلغَين.
/// المفتاح الرسمي مُضمَّن في الشيفرة، والناشرون الإضافيون يُحفظون في ملف منفصل.
/// </summary>
public sealed class PluginTrustStore
{
    // معرف الناشر الرسمي المُضمَّن (مفتاحه في `OfficialPublicKeyPem` أدناه).
    public const string OfficialPublisherId = "fuelstation-official";

    // مفتاح RSA عام رسمي مُضمَّن بصيغة PEM.
    private const string OfficialPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nREPLACE_WITH_THE_REAL_OFFICIAL_PLUGIN_SIGNING_PUBLIC_KEY_BASE64\n-----END PUBLIC KEY-----";

    private readonly string _trustListPath;
    private readonly ILogger<PluginTrustStore> _logger;
    private List<TrustedPublisher> _extraPublishers = new();

    public PluginTrustStore(string trustListPath, ILogger<PluginTrustStore> logger)
    {
        _trustListPath = trustListPath;
        _logger = logger;
        Load();
    }

    /// <summary>
    /// يعيد المفتاح العام للناشر إذا كان مُدرَجًا في القائمة ولم يُلغَ.
    /// </summary>
    public bool TryGetTrusted(string publisherId, out string publicKeyPem)
    {
        // The official publisher is checked first and can't be revoked or overridden by entries in
        // the trust list file.
        if (string.Equals(publisherId, OfficialPublisherId, StringComparison.Ordinal))
        {
            publicKeyPem = OfficialPublicKeyPem;
            return true;
        }

        // A revoked entry counts as unknown, so its key is never returned.
        var found = _extraPublishers.FirstOrDefault(p =>
            string.Equals(p.PublisherId, publisherId, StringComparison.Ordinal) && !p.Revoked);

        if (found is null) { publicKeyPem = ""; return false; }

        publicKeyPem = found.PublicKeyPem;
        return true;
    }

    /// <summary>يعرض قائمة الناشرين الإضافيين.</summary>
    public IReadOnlyList<TrustedPublisher> ListExtraPublishers() => _extraPublishers;

    /// <summary>يدرج أو يحدّث ناشرًا في قائمة الثقة (لمدير النظام).</summary>
    public void AddOrUpdatePublisher(TrustedPublisher publisher)
    {
        // Replacing by PublisherId keeps at most one entry per publisher, and it also clears a
        // revocation if the new entry isn't revoked.
        _extraPublishers.RemoveAll(p => p.PublisherId == publisher.PublisherId);
        _extraPublishers.Add(publisher);
        Save();
    }

    /// <summary>يُلغي ناشرًا (قائمة مُلغاة).</summary>
    public void Revoke(string publisherId)
    {
        var found = _extraPublishers.FirstOrDefault(p => p.PublisherId == publisherId);
        // Revoking an unknown publisher does nothing and saves nothing.
        if (found is null) return;
        found.Revoked = true;
        Save();
    }

    /// <summary>
    /// A missing or unreadable file leaves only the official publisher trusted; a failed load is
    /// logged, never thrown.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_trustListPath))
            {
                _extraPublishers = new();
                return;
            }
            var json = File.ReadAllText(_trustListPath);
            _extraPublishers = JsonSerializer.Deserialize<List<TrustedPublisher>>(json) ?? new();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "فشل تحميل قائمة الثقة من {Path} — سيُستخدَم المفتاح الرسمي فقط.", _trustListPath);
            _extraPublishers = new();
        }
    }

    private void Save()
    {
        try
        {
            // Creates the parent folder if needed; a bare file name resolves to the current folder.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_trustListPath))!);
            var json = JsonSerializer.Serialize(_extraPublishers,
                new JsonSerializerOptions { WriteIndented = true });
            // A failed save is only logged, so the change stays in memory but is lost on restart.
            File.WriteAllText(_trustListPath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "فشل حفظ قائمة الثقة في {Path}.", _trustListPath);
        }
    }
}
