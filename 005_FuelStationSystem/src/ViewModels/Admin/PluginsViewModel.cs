/*
 * Drives the plugins admin screen. LoadAsync asks ModuleLoader to load everything, turns the
 * loaded modules into PluginRow items and the loader's audit entries into PluginAuditRow items,
 * counts loaded and rejected entries, lists the DLL files in the plugins folder and builds a
 * summary message. It then rebuilds the trusted-publisher list from PluginTrustStore, starting
 * with a fixed official entry. Adding or revoking a publisher writes to the store and rebuilds
 * that list, while plugins are loaded again only when LoadCommand runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using FuelStation.Infrastructure.Modules;
using FuelStation.Shared.Plugins;

using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Admin;

/// <summary>
/// إدارة الإضافات (Plugins): الإضافات تُوضع في مجلد <c>plugins/</c>
/// ويحمّلها <see cref="ModuleLoader"/>. تعرض الشاشة الإضافات المحمّلة وسجلّ
/// تدقيق التحميل وقائمة الناشرين الموثوقين.
/// </summary>
public class PluginsViewModel : ViewModelBase
{
    private readonly ModuleLoader _moduleLoader;
    private readonly PluginTrustStore _trustStore;

    /// <summary>واقع تدقيق التحميل (مقبولة + مرفوضة مع السبب) — يُعرض في لوحة سجلّ التدقيق.</summary>
    public ObservableCollection<PluginAuditRow> AuditTrail { get; } = new();

    /// <summary>واقع <see cref="PluginTrustStore"/> — الناشرون المضافون يدوياً + الإلغاءات.</summary>
    public ObservableCollection<TrustedPublisherRow> TrustedPublishers { get; } = new();

    public ObservableCollection<PluginRow> LoadedPlugins { get; } = new();
    public ObservableCollection<string> PluginFolderFiles { get; } = new();

    private string _pluginsPath = "";
    public string PluginsPath { get => _pluginsPath; set => SetProperty(ref _pluginsPath, value); }

    private int _loadedCount;
    public int LoadedCount { get => _loadedCount; set => SetProperty(ref _loadedCount, value); }

    private int _rejectedCount;
    public int RejectedCount { get => _rejectedCount; set => SetProperty(ref _rejectedCount, value); }

    private string _infoMessage = "";
    public string InfoMessage { get => _infoMessage; set => SetProperty(ref _infoMessage, value); }

    public AsyncRelayCommand LoadCommand { get; }

    public PluginsViewModel(ModuleLoader moduleLoader, PluginTrustStore trustStore)
    {
        _moduleLoader = moduleLoader;
        _trustStore = trustStore;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // AddPublisherCommand is enabled only while CanAddPublisher holds for the three input
        // fields.
        AddPublisherCommand = new RelayCommand(AddPublisher, CanAddPublisher);
    }

    /// <summary>
    /// All work here is synchronous; the trailing await of a completed task only lets the method
    /// fit AsyncRelayCommand.
    /// </summary>
    private async Task LoadAsync()
    {
        // إعادة التحميل من ModuleLoader ثم عرض الإضافات المحمّلة.
        var modules = _moduleLoader.LoadAll();

        LoadedPlugins.Clear();
        foreach (var m in modules)
        {
            // Dependencies becomes a comma-joined list, e.g. dependencies A and B give "A, B", or
            // a placeholder text when the manifest lists none.
            LoadedPlugins.Add(new PluginRow
            {
                Id = m.Manifest.Id,
                DisplayName = m.Manifest.DisplayName,
                Version = m.Manifest.Version.ToString(),
                IsFirstParty = m.Manifest.IsFirstParty,
                Dependencies = m.Manifest.Dependencies.Count > 0
                    ? string.Join(", ", m.Manifest.Dependencies)
                    : "لا يوجد"
            });
        }

        // واقع التدقيق — ما قُبل وما رُفض وبسبب الرفض.
        AuditTrail.Clear();
        // Read after the LoadAll call above, in the same pass; a missing PublisherId is shown as a
        // dash.
        foreach (var a in _moduleLoader.LastAuditTrail)
        {
            AuditTrail.Add(new PluginAuditRow
            {
                FileName = a.FileName,
                Accepted = a.Accepted,
                Reason = a.Reason,
                PublisherId = a.PublisherId ?? "—"
            });
        }

        LoadedCount = LoadedPlugins.Count;
        // Counts only rows with Accepted false; e.g. four audit entries with one rejected and
        // three loaded modules give LoadedCount 3 and RejectedCount 1, which the message below
        // reports.
        RejectedCount = AuditTrail.Count(a => !a.Accepted);

        PluginsPath = Path.Combine(AppContext.BaseDirectory, "plugins");
        PluginFolderFiles.Clear();
        // This listing does not depend on the load result: every *.dll name is shown whether
        // accepted or rejected, and a missing folder leaves the list empty.
        if (Directory.Exists(PluginsPath))
        {
            foreach (var dll in Directory.GetFiles(PluginsPath, "*.dll"))
            {
                PluginFolderFiles.Add(Path.GetFileName(dll));
            }
        }

        InfoMessage = LoadedCount == 0
            ? "لا توجد إضافات محملة. ضع ملف DLL مع بيان توقيع {الاسم}.manifest.json في مجلد plugins."
            : $"تم تحميل {LoadedCount} إضافة بنجاح" + (RejectedCount > 0 ? $" — ورُفضت {RejectedCount} (انظر سجلّ التدقيق)." : ".");

        LoadTrustList();

        await Task.CompletedTask;
    }

    /// <summary>
    /// يبني واجهة عرض قائمة الثقة الفعّالة: الناشر الرسمي + المضافون يدوياً
    /// في <see cref="PluginTrustStore"/>، مع إلغاءاتهم.
    /// </summary>
    private void LoadTrustList()
    {
        TrustedPublishers.Clear();
        // The official row never comes from the store; its RevokeCommand does nothing and its
        // CanExecute returns false, so it cannot be revoked here.
        TrustedPublishers.Add(new TrustedPublisherRow
        {
            PublisherId = PluginTrustStore.OfficialPublisherId,
            Name = "مزوّد النظام الرسمي (مفتاح مُجمَّع بالتطبيق)",
            Revoked = false,
            RevokeCommand = new RelayCommand(() => { }, () => false)
        });

        // Each row's Revoked value is a snapshot taken here, so after any change the whole list is
        // rebuilt rather than edited in place.
        foreach (var p in _trustStore.ListExtraPublishers())
        {
            // Each row uses its own publisher in the revoke lambda and its CanExecute check.
            TrustedPublishers.Add(new TrustedPublisherRow
            {
                PublisherId = p.PublisherId,
                Name = p.Name,
                Revoked = p.Revoked,
                RevokeCommand = new RelayCommand(() => RevokePublisher(p.PublisherId), () => !p.Revoked)
            });
        }
    }

    private string _newPublisherId = "";
    public string NewPublisherId { get => _newPublisherId; set => SetProperty(ref _newPublisherId, value); }

    private string _newPublisherName = "";
    public string NewPublisherName { get => _newPublisherName; set => SetProperty(ref _newPublisherName, value); }

    /// <summary>المفتاح العمومي (صيغة PEM) للناشر الجديد.</summary>
    private string _newPublisherKeyPem = "";
    public string NewPublisherKeyPem { get => _newPublisherKeyPem; set => SetProperty(ref _newPublisherKeyPem, value); }

    private string _trustMessage = "";
    public string TrustMessage { get => _trustMessage; set => SetProperty(ref _trustMessage, value); }

    public RelayCommand AddPublisherCommand { get; }

    /// <summary>
    /// The key test is only a substring check for a PEM header: text containing "-----BEGIN"
    /// passes, anything else keeps the command disabled.
    /// </summary>
    private bool CanAddPublisher() => !string.IsNullOrWhiteSpace(_newPublisherId)
        && !string.IsNullOrWhiteSpace(_newPublisherName)
        && _newPublisherKeyPem.Contains("-----BEGIN");

    private void AddPublisher()
    {
        try
        {
            // All three inputs are trimmed before storing, so spaces around a pasted id or key are
            // not kept.
            _trustStore.AddOrUpdatePublisher(new TrustedPublisher
            {
                PublisherId = NewPublisherId.Trim(),
                Name = NewPublisherName.Trim(),
                PublicKeyPem = NewPublisherKeyPem.Trim()
            });

            TrustMessage = $"✓ تمت إضافة الناشر «{NewPublisherName}» إلى قائمة الثقة.";
            // Cleared only after the message above has used NewPublisherName; on an exception the
            // fields stay filled so the entry can be corrected.
            NewPublisherId = NewPublisherName = NewPublisherKeyPem = "";
            LoadTrustList();
        }
        catch (Exception ex)
        {
            TrustMessage = $"خطأ: {ViewModelBase.DescribeError(ex)}";
        }
    }

    private void RevokePublisher(string publisherId)
    {
        // The list is rebuilt after revoking so the row shows its revoked state and its command
        // turns disabled.
        _trustStore.Revoke(publisherId);
        TrustMessage = $"تمّ إلغاء الثقة بالناشر «{publisherId}». الإضافات الموقَّعة منه سترفض في المرة القادمة.";
        LoadTrustList();
    }
}

/// <summary>صف واحد في سجلّ تدقيق تحميل الإضافات.</summary>
public class PluginAuditRow
{
    public string FileName { get; init; } = "";
    public bool Accepted { get; init; }
    public string StatusIcon => Accepted ? "✅ مقبولة" : "⛔ مرفوضة";
    public string StatusColor => Accepted ? "#15803d" : "#b91c1c";
    public string Reason { get; init; } = "";
    public string PublisherId { get; init; } = "";
}

/// <summary>صف واحد في قائمة الناشرين الموثوقين الفعّالة.</summary>
public class TrustedPublisherRow
{
    /// <summary>
    /// required forces every initializer to set the id, name and revoke command, as LoadTrustList
    /// does for both kinds of row.
    /// </summary>
    public required string PublisherId { get; init; }
    public required string Name { get; init; }
    public bool Revoked { get; init; }
    public string StatusIcon => Revoked ? "🚫 مُلغى" : "✅ موثوق";
    public required System.Windows.Input.ICommand RevokeCommand { get; init; }
}
