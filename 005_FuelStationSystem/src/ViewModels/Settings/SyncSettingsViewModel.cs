/*
 * Holds the editable cloud sync fields and the internet, server and sync indicators shown on the
 * settings page. Edits stay in the properties until SaveCommand writes them to the config file.
 * LoadAsync and SyncNowAsync read the live options monitor instead, so unsaved edits have no
 * effect on a sync run. Sync status is pulled from the status service on refresh and also pushed
 * by its Changed event, which is marshalled onto the UI thread. A 20-second dispatcher timer
 * re-probes connectivity unless a manual sync holds IsBusy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Infrastructure.Sync;
using FuelStationSystem.Common;
using Microsoft.Extensions.Options;

namespace FuelStationSystem.ViewModels.Settings;

/// <summary>
/// Settings-page state for the cloud sync.
/// Owns the editable config fields (persisted via <see cref="CloudSyncConfigFile"/> and
/// hot-applied through the options-file reload — no restart needed), plus separate
/// internet / cloud-server / sync status indicators, each with its own badge and its own
/// Arabic message.
/// </summary>
public class SyncSettingsViewModel : ViewModelBase
{
    private readonly ISyncPushService _pushService;
    private readonly ISyncStatusService _statusService;
    /// <summary>
    /// Read through CurrentValue at each use, so a reloaded config file is picked up without
    /// rebuilding this view model.
    /// </summary>
    private readonly IOptionsMonitor<SyncAgentOptions> _options;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// <summary>
    /// String form of the station id, captured once at construction for display and copying.
    /// </summary>
    public string StationId { get; }
    public RelayCommand CopyStationIdCommand { get; }

    private bool _isEnabled;
    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

    private string _baseUrl = "";
    public string BaseUrl { get => _baseUrl; set => SetProperty(ref _baseUrl, value); }

    private string _apiKey = "";
    public string ApiKey { get => _apiKey; set => SetProperty(ref _apiKey, value); }

    /// <summary>
    /// The default of 30 is also the fallback that LoadAsync and SaveAsync use for zero or negative
    /// intervals.
    /// </summary>
    private int _intervalSeconds = 30;
    public int IntervalSeconds { get => _intervalSeconds; set => SetProperty(ref _intervalSeconds, value); }

    private string _saveMessage = "";
    public string SaveMessage { get => _saveMessage; set => SetProperty(ref _saveMessage, value); }

    private string _saveError = "";
    public string SaveError { get => _saveError; set => SetProperty(ref _saveError, value); }

    private bool _isBusy;
    /// <summary>
    /// True only during SyncNowAsync; the timer skips its tick while it is set, so probes don't
    /// overlap a manual sync.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    // ---- The three separate status indicators. ---------------------------

    private string _internetStateKey = "Checking";
    /// <summary>"Checking" | "Ok" | "Fail" — drives the badge color in XAML.</summary>
    public string InternetStateKey { get => _internetStateKey; private set => SetProperty(ref _internetStateKey, value); }

    private string _internetStateText = "جارٍ فحص الاتصال بالإنترنت...";
    public string InternetStateText { get => _internetStateText; private set => SetProperty(ref _internetStateText, value); }

    private string _serverStateKey = "Checking";
    public string ServerStateKey { get => _serverStateKey; private set => SetProperty(ref _serverStateKey, value); }

    private string _serverStateText = "جارٍ فحص الوصول إلى الخادم...";
    public string ServerStateText { get => _serverStateText; private set => SetProperty(ref _serverStateText, value); }

    private string _syncStateKey = "Never";
    /// <summary>
    /// "Ok" | "Fail" | "Disabled" | "Never" — drives the badge color in XAML.
    /// "Disabled" covers sync being switched off or not configured (missing server URL / API key).
    /// </summary>
    public string SyncStateKey { get => _syncStateKey; private set => SetProperty(ref _syncStateKey, value); }

    private string _syncStateText = "لم تتم أي محاولة مزامنة بعد.";
    public string SyncStateText { get => _syncStateText; private set => SetProperty(ref _syncStateText, value); }

    private string _lastSyncAtText = "—";
    public string LastSyncAtText { get => _lastSyncAtText; private set => SetProperty(ref _lastSyncAtText, value); }

    private string _lastSyncError = "";
    public string LastSyncError { get => _lastSyncError; private set => SetProperty(ref _lastSyncError, value); }

    private int _pendingCount;
    public int PendingCount { get => _pendingCount; private set => SetProperty(ref _pendingCount, value); }

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand SyncNowCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand CopyApiKeyCommand { get; }

    public SyncSettingsViewModel(
        ISyncPushService pushService,
        ISyncStatusService statusService,
        IOptionsMonitor<SyncAgentOptions> options,
        IStationContext stationContext)
    {
        _pushService = pushService;
        _statusService = statusService;
        _options = options;
        StationId = stationContext.StationId.ToString();

        SaveCommand = new AsyncRelayCommand(SaveAsync);
        SyncNowCommand = new AsyncRelayCommand(SyncNowAsync);
        RefreshCommand = new AsyncRelayCommand(RefreshStatusAsync);

        CopyStationIdCommand = new RelayCommand(() => System.Windows.Clipboard.SetText(StationId));
        CopyApiKeyCommand = new RelayCommand(() => System.Windows.Clipboard.SetText(ApiKey));

        // The event may arrive on any thread, so the update runs through the dispatcher; with no
        // current Application, nothing is applied.
        _statusService.Changed += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.Invoke(ApplySyncStatus);

        // Re-run the connectivity check every 20 s so the indicators stay current
        // (internet drops, server goes down, hot-applied new URL).
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // A tick during SyncNowAsync is skipped, since that method refreshes connectivity itself
        // when the push ends.
        _timer.Tick += async (_, _) =>
        {
            if (IsBusy) return;
            await RefreshConnectivityAsync();
        };
        _timer.Start();
    }

    /// <summary>
    /// Copies the live options into the edit fields, replacing any unsaved edits, then refreshes
    /// every indicator.
    /// </summary>
    public async Task LoadAsync()
    {
        var current = _options.CurrentValue;
        IsEnabled = current.Enabled;
        BaseUrl = current.BaseUrl;
        ApiKey = current.ApiKey;
        // Zero or negative intervals show as 30; for example, a stored 0 appears as 30 and is
        // written as 30 on the next save.
        IntervalSeconds = current.IntervalSeconds <= 0 ? 30 : current.IntervalSeconds;
        await RefreshStatusAsync();
    }

    private async Task SaveAsync()
    {
        SaveError = SaveMessage = "";
        try
        {
            // The URL and key are required only when enabling; a disabled config can be saved with
            // them blank.
            if (IsEnabled
                && (string.IsNullOrWhiteSpace(BaseUrl) || string.IsNullOrWhiteSpace(ApiKey)))
            {
                SaveError = "لا يمكن تفعيل المزامنة قبل تعبئة عنوان الخادم ومفتاح API.";
                return;
            }

            var current = _options.CurrentValue;
            // BatchSize is not editable here: the current value is carried over, with 200 as the
            // fallback for zero or negative values.
            var model = new CloudSyncConfigFile.Model
            {
                Enabled = IsEnabled,
                BaseUrl = BaseUrl.Trim(),
                ApiKey = ApiKey.Trim(),
                IntervalSeconds = IntervalSeconds <= 0 ? 30 : IntervalSeconds,
                BatchSize = current.BatchSize <= 0 ? 200 : current.BatchSize
            };
            CloudSyncConfigFile.Save(model);
            SaveMessage = "تم حفظ إعدادات المزامنة، وستُطبَّق خلال لحظات دون الحاجة لإعادة تشغيل البرنامج.";

            // Give the file watcher a moment to see the new file before re-reading state.
            await Task.Delay(700);
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            SaveError = DescribeError(ex);
        }
    }

    /// <summary>
    /// Checks the saved options, not the edit fields, so a URL typed but not saved still ends here
    /// with the save-first message.
    /// </summary>
    private async Task SyncNowAsync()
    {
        SaveError = SaveMessage = "";

        var snapshot = _options.CurrentValue;
        if (string.IsNullOrWhiteSpace(snapshot.BaseUrl) || string.IsNullOrWhiteSpace(snapshot.ApiKey))
        {
            SyncStateKey = "Fail";
            SyncStateText = "تعذّر تنفيذ المزامنة: عنوان الخادم أو مفتاح API غير مُعدَّين. احفظ الإعدادات أولاً.";
            return;
        }

        IsBusy = true;
        try
        {
            // If the push throws, the status and count refreshes are skipped and the exception
            // leaves the method, while finally still clears IsBusy.
            await _pushService.RunOnceAsync(CancellationToken.None);
            ApplySyncStatus();
            await RefreshConnectivityAsync();
            await RefreshPendingCountAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sync status is applied synchronously first; the connectivity probes and the pending count
    /// then run concurrently.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        ApplySyncStatus();
        await Task.WhenAll(RefreshConnectivityAsync(), RefreshPendingCountAsync());
    }

    /// <summary>
    /// Maps the service's last outcome to a key and text; Disabled and NotConfigured share the
    /// Disabled key and differ only in text.
    /// </summary>
    private void ApplySyncStatus()
    {
        var s = _statusService.Current;
        switch (s.LastOutcome)
        {
            case SyncOutcome.Success:
                SyncStateKey = "Ok";
                // For example, 12 sent changes gives the count message, while 0 says nothing is
                // waiting.
                SyncStateText = s.LastSyncedCount > 0
                    ? $"تمت آخر مزامنة بنجاح — {s.LastSyncedCount} تغييراً مُرسَلاً."
                    : "كل التغييرات مُرسَلة، لا يوجد شيء بانتظار المزامنة.";
                LastSyncError = "";
                break;
            case SyncOutcome.Failed:
                SyncStateKey = "Fail";
                SyncStateText = "فشلت آخر محاولة مزامنة.";
                LastSyncError = s.LastErrorMessage ?? "";
                break;
            case SyncOutcome.Disabled:
                SyncStateKey = "Disabled";
                SyncStateText = "المزامنة السحابية معطَّلة حالياً.";
                LastSyncError = "";
                break;
            case SyncOutcome.NotConfigured:
                SyncStateKey = "Disabled";
                SyncStateText = "المزامنة غير مُعدَّة بعد (عنوان الخادم أو مفتاح API ناقص).";
                LastSyncError = "";
                break;
            default:
                SyncStateKey = "Never";
                SyncStateText = "لم تتم أي محاولة مزامنة بعد.";
                LastSyncError = "";
                break;
        }
        // Based on the last success, not the last attempt, so after a failure it still shows the
        // earlier success time, in local time.
        LastSyncAtText = s.LastSuccessAtUtc is { } at
            ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : "لم تنجح أي مزامنة بعد";
    }

    /// <summary>
    /// Both indicators show Checking while the probes run; if either probe throws, WhenAll rethrows
    /// and both stay at Checking.
    /// </summary>
    private async Task RefreshConnectivityAsync()
    {
        InternetStateKey = "Checking";
        InternetStateText = "جارٍ فحص الاتصال بالإنترنت...";
        ServerStateKey = "Checking";
        ServerStateText = "جارٍ فحص الوصول إلى الخادم...";

        // The internet and server probes start together, so the wait lasts as long as the slower
        // one.
        var internetTask = NetworkConnectivity.IsInternetAvailableAsync(2500);
        var serverTask = _pushService.CheckServerReachableAsync();
        await Task.WhenAll(internetTask, serverTask);

        // Awaiting the finished tasks after WhenAll only reads their results.
        var hasInternet = await internetTask;
        InternetStateKey = hasInternet ? "Ok" : "Fail";
        InternetStateText = hasInternet ? "متصل بالإنترنت" : "لا يوجد اتصال بالإنترنت";

        var reachable = await serverTask;
        ServerStateKey = reachable ? "Ok" : "Fail";
        ServerStateText = reachable ? "الخادم السحابي متاح" : "تعذّر الوصول إلى الخادم السحابي";
    }

    /// <summary>
    /// Any failure of the count query leaves PendingCount at its previous value.
    /// </summary>
    private async Task RefreshPendingCountAsync()
    {
        try
        {
            PendingCount = await _pushService.GetPendingCountAsync();
        }
        catch
        {
            // Ignore — the settings page still works without a live count.
        }
    }
}
