/*
 * Drives an update dialog built from an UpdateInfo. It shows the current and offered versions, and
 * UpdateNowAsync downloads through UpdateService while reporting percentage progress, then hands
 * the file to ApplyUpdateAndRestart. A CancellationTokenSource lives for one download only and
 * lets CancelDownload stop it. RemindLater and IgnoreVersion record a Result and close the window;
 * IgnoreVersion first passes the version to the service.
 */
using FuelStationSystem.Common;
using FuelStationSystem.Models.Update;
using FuelStationSystem.Services;
using System.Threading.Tasks;
using System.Windows;

namespace FuelStationSystem.ViewModels.Update;

public class UpdateViewModel : ViewModelBase
{
    private readonly UpdateService _updateService;
    private readonly Window         _window;

    /// <summary>
    /// Taken from UpdateService's static version string rather than from the UpdateInfo.
    /// </summary>
    private string _currentVersion = UpdateService.CurrentVersionString;
    private string _newVersion     = string.Empty;
    private string _releaseNotes   = string.Empty;
    private string _publishedAt    = string.Empty;
    private string _downloadUrl    = string.Empty;
    private bool   _isDownloading;
    private int    _downloadProgress;
    private string _statusMessage  = string.Empty;
    private bool   _hasError;
    /// <summary>
    /// Starts true and is turned off for the length of a download; SetError and cancellation turn
    /// it back on.
    /// </summary>
    private bool   _canUpdate      = true;

    public string CurrentVersion { get => _currentVersion; set { if (_currentVersion == value) return; _currentVersion = value; OnPropertyChanged(); } }
    public string NewVersion     { get => _newVersion;     set { if (_newVersion == value) return; _newVersion     = value; OnPropertyChanged(); } }
    public string ReleaseNotes   { get => _releaseNotes;   set { if (_releaseNotes == value) return; _releaseNotes   = value; OnPropertyChanged(); } }
    public string PublishedAt    { get => _publishedAt;    set { if (_publishedAt == value) return; _publishedAt    = value; OnPropertyChanged(); } }
    public string DownloadUrl    { get => _downloadUrl;    set { if (_downloadUrl == value) return; _downloadUrl    = value; OnPropertyChanged(); } }
    public bool   IsDownloading  { get => _isDownloading;  set { if (_isDownloading == value) return; _isDownloading  = value; OnPropertyChanged(); } }
    public int    DownloadProgress { get => _downloadProgress; set { if (_downloadProgress == value) return; _downloadProgress = value; OnPropertyChanged(); } }
    public string StatusMessage  { get => _statusMessage;  set { if (_statusMessage == value) return; _statusMessage  = value; OnPropertyChanged(); } }
    public bool   HasError       { get => _hasError;       set { if (_hasError == value) return; _hasError       = value; OnPropertyChanged(); } }
    public bool   CanUpdate      { get => _canUpdate;      set { if (_canUpdate == value) return; _canUpdate      = value; OnPropertyChanged(); } }

    public AsyncRelayCommand IgnoreVersionCommand { get; }
    public AsyncRelayCommand RemindLaterCommand    { get; }

    public UpdateWindowResult Result { get; private set; }

    public UpdateViewModel(UpdateService updateService, Window window, UpdateInfo info)
    {
        _updateService = updateService;
        _window        = window;

        IgnoreVersionCommand = new AsyncRelayCommand(IgnoreVersion);
        RemindLaterCommand   = new AsyncRelayCommand(RemindLater);

        NewVersion   = info.Version;
        // Blank notes are replaced with a fixed placeholder message so the notes area is never
        // empty.
        ReleaseNotes = string.IsNullOrWhiteSpace(info.ReleaseNotes)
            ? "لا توجد ملاحظات لهذا الإصدار."
            : info.ReleaseNotes;
        PublishedAt = info.PublishedAt;
        DownloadUrl = info.DownloadUrl;
    }

    // Downloads the update, then applies it and restarts the app.
    public async Task UpdateNowAsync()
    {
        // Without a URL nothing is downloaded, and the error path resets the flags at once.
        if (string.IsNullOrWhiteSpace(DownloadUrl))
        {
            SetError("لم يُعثَر على ملف التحديث في هذا الإصدار.");
            return;
        }

        IsDownloading  = true;
        CanUpdate      = false;
        DownloadProgress = 0;
        HasError       = false;
        StatusMessage  = "جاري تحميل التحديث...";

        _cts = new System.Threading.CancellationTokenSource();

        // Progress<int> captures the synchronization context when it is constructed, so each
        // reported percentage, e.g. 42, is posted there and sets both the bar and the "...42%"
        // text.
        var progress = new System.Progress<int>(p =>
        {
            DownloadProgress = p;
            StatusMessage    = $"جاري التحميل... {p}%";
        });

        try
        {
            var downloadedPath = await _updateService.DownloadUpdateAsync(DownloadUrl, progress, _cts.Token);

            // The service signals a failed download with a null path rather than an exception.
            if (downloadedPath is null)
            {
                SetError("فشل تحميل التحديث. تحقق من الاتصال بالإنترنت.");
                return;
            }

            StatusMessage = "تم التحميل. جاري تطبيق التحديث...";
            // Keeps the applying message on screen for 800 ms before ApplyUpdateAndRestart runs.
            await Task.Delay(800);

            _updateService.ApplyUpdateAndRestart(downloadedPath);
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation, started by CancelDownload, is not treated as an error: HasError stays
            // false and updating is enabled again.
            StatusMessage = "تم إلغاء التحميل.";
            IsDownloading = false;
            CanUpdate     = true;
        }
        catch (System.Exception ex)
        {
            SetError("خطأ غير متوقع: " + ex.Message);
        }
        finally
        {
            // The source is disposed and cleared after every attempt, so CancelDownload does
            // nothing once a download has ended.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private System.Threading.CancellationTokenSource? _cts;

    public void CancelDownload() => _cts?.Cancel();

    /// <summary>
    /// Returns a completed Task to fit AsyncRelayCommand; Result is set before Close so it can be
    /// read once the window has closed.
    /// </summary>
    public Task RemindLater()
    {
        Result = UpdateWindowResult.Later;
        _window.Close();
        return Task.CompletedTask;
    }

    public Task IgnoreVersion()
    {
        // The version is passed to the service before Result is set and the window closes.
        _updateService.IgnoreVersion(NewVersion);
        Result = UpdateWindowResult.Ignored;
        _window.Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Besides showing the message, it clears the downloading state and re-enables updating so
    /// another attempt can be made.
    /// </summary>
    private void SetError(string message)
    {
        StatusMessage = message;
        HasError      = true;
        IsDownloading = false;
        CanUpdate     = true;
    }
}
