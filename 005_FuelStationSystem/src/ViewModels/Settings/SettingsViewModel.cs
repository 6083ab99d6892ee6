/*
 * Backs the settings page: station settings are loaded and saved through a mediator, password and
 * lockout rules live in a separate local store, and the database is exported or restored through
 * the backup service. Each command is an async relay command bound to a private method. The save
 * and backup methods first clear their paired success and error strings, so a result never sits
 * beside the message of an earlier action. Mediator and user-manager calls resolve their services
 * from a fresh scope that is disposed when the method ends. Sync configuration is delegated to the
 * child SyncSettings view model, which LoadAsync loads last. When the update check finds a newer
 * release, it hands it to a modal update window.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Settings;
using FuelStation.Domain.Enums;
using FuelStation.Infrastructure.Persistence;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Identity;
using MessageBox = System.Windows.MessageBox;
using FuelStation.Infrastructure.Identity;
using FuelStation.Infrastructure.Maintenance;
using FuelStationSystem.Services;
using System.Windows.Threading;
using System.Windows;

namespace FuelStationSystem.ViewModels.Settings;

public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Each use creates its own scope, so the services resolved from it live only for one command.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationContext _stationCtx;
    private readonly IDatabaseBackupService _backupService;
    private readonly IUpdateCheckService _updateCheckService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Child view model for cloud sync; its state is loaded at the end of LoadAsync, while saving
    /// it goes through its own commands, not SaveCommand.
    /// </summary>
    public SyncSettingsViewModel SyncSettings { get; }

    public SettingsViewModel(IServiceScopeFactory scopeFactory, IStationContext stationCtx,
                             IDatabaseBackupService backupService, IUpdateCheckService updateCheckService,
                             UpdateService updateService, SyncSettingsViewModel syncSettings)
    {
        _scopeFactory = scopeFactory;
        _stationCtx = stationCtx;
        _backupService = backupService;
        _updateCheckService = updateCheckService;
        _updateService = updateService;
        SyncSettings = syncSettings;

        // Until LoadCommand runs, the fields hold the initializer defaults declared below.
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        SaveSecurityCommand = new AsyncRelayCommand(SaveSecurityAsync);
        ExportBackupCommand = new AsyncRelayCommand(ExportBackupAsync);
        ImportBackupCommand = new AsyncRelayCommand(ImportBackupAsync);
        CheckForUpdateCommand = new AsyncRelayCommand(CheckForUpdateAsync);
        // Can execute only while LatestReleaseUrl has non-whitespace text; OpenReleasePage repeats
        // the check for direct calls.
        OpenReleasePageCommand = new RelayCommand(OpenReleasePage, () => !string.IsNullOrWhiteSpace(LatestReleaseUrl));
    }

    private string _stationName = "";
    public string StationName { get => _stationName; set => SetProperty(ref _stationName, value); }

    private string _currency = "IQD";
    public string Currency { get => _currency; set => SetProperty(ref _currency, value); }

    private CycleType _cycleType = CycleType.Monthly;
    public CycleType CycleType { get => _cycleType; set => SetProperty(ref _cycleType, value); }

    private bool _deductAdvancesFromProfit = true;
    public bool DeductAdvancesFromProfit { get => _deductAdvancesFromProfit; set => SetProperty(ref _deductAdvancesFromProfit, value); }

    // ── إعدادات الأمان ──
    private int _passwordMinLength = 8;
    /// <summary>
    /// The security fields start at these defaults and are replaced by the stored values in
    /// LoadAsync.
    /// </summary>
    public int PasswordMinLength { get => _passwordMinLength; set => SetProperty(ref _passwordMinLength, value); }

    private bool _requireUppercase = true;
    public bool RequireUppercase { get => _requireUppercase; set => SetProperty(ref _requireUppercase, value); }

    private bool _requireLowercase = true;
    public bool RequireLowercase { get => _requireLowercase; set => SetProperty(ref _requireLowercase, value); }

    private bool _requireDigit = true;
    public bool RequireDigit { get => _requireDigit; set => SetProperty(ref _requireDigit, value); }

    private bool _requireSpecialChar = true;
    public bool RequireSpecialChar { get => _requireSpecialChar; set => SetProperty(ref _requireSpecialChar, value); }

    private int _maxFailedAttempts = 5;
    public int MaxFailedAttempts { get => _maxFailedAttempts; set => SetProperty(ref _maxFailedAttempts, value); }

    private int _lockoutMinutes = 10;
    public int LockoutMinutes { get => _lockoutMinutes; set => SetProperty(ref _lockoutMinutes, value); }

    private string _successMessage = "";
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    private string _backupStatusMessage = "";
    public string BackupStatusMessage { get => _backupStatusMessage; set => SetProperty(ref _backupStatusMessage, value); }

    private string _backupErrorMessage = "";
    public string BackupErrorMessage { get => _backupErrorMessage; set => SetProperty(ref _backupErrorMessage, value); }

    /// <summary>
    /// These are read-through properties with no backing field and are not set through SetProperty.
    /// </summary>
    public string DatabasePath => _backupService.DatabasePath;

    public string CurrentVersion => _updateCheckService.CurrentVersion;
    public string RepositoryUrl => _updateCheckService.RepositoryUrl;

    private string _updateStatusMessage = "";
    public string UpdateStatusMessage { get => _updateStatusMessage; set => SetProperty(ref _updateStatusMessage, value); }

    private bool _updateAvailable;
    public bool UpdateAvailable { get => _updateAvailable; set => SetProperty(ref _updateAvailable, value); }

    private string _latestReleaseUrl = "";
    public string LatestReleaseUrl { get => _latestReleaseUrl; set => SetProperty(ref _latestReleaseUrl, value); }

    private bool _isCheckingUpdate;
    public bool IsCheckingUpdate { get => _isCheckingUpdate; set => SetProperty(ref _isCheckingUpdate, value); }

    private bool _updateStatusIsGood = true;
    public bool UpdateStatusIsGood { get => _updateStatusIsGood; set => SetProperty(ref _updateStatusIsGood, value); }

    /// <summary>
    /// Seeded from UpdateService's static version string and used in the up-to-date message; it is
    /// separate from CurrentVersion, which comes from the update-check service.
    /// </summary>
    private string _currentAppVersion = UpdateService.CurrentVersionString;
    public string CurrentAppVersion { get => _currentAppVersion; set => SetProperty(ref _currentAppVersion, value); }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand SaveSecurityCommand { get; }
    public AsyncRelayCommand ExportBackupCommand { get; }
    public AsyncRelayCommand ImportBackupCommand { get; }
    public AsyncRelayCommand CheckForUpdateCommand { get; }
    public RelayCommand OpenReleasePageCommand { get; }

    /// <summary>
    /// Fills the page from three sources in order: the station settings query, the local security
    /// store, then the sync child view model.
    /// </summary>
    private async Task LoadAsync()
    {
        // The scope, and the mediator resolved from it, are disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var med = scope.ServiceProvider.GetRequiredService<IMediator>();
        var s = await med.Send(new GetStationSettingQuery(_stationCtx.StationId));
        // With no station settings the station fields keep their defaults; the security and sync
        // fields are loaded either way.
        if (s is not null)
        {
            StationName = s.Name;
            Currency = s.Currency;
            CycleType = s.CycleType;
            DeductAdvancesFromProfit = s.DeductAdvancesFromProfit;
        }

        // Security settings come from their own local store, not from the mediator query.
        var sec = SecuritySettings.Load();
        PasswordMinLength = sec.PasswordMinLength;
        RequireUppercase = sec.RequireUppercase;
        RequireLowercase = sec.RequireLowercase;
        RequireDigit = sec.RequireDigit;
        RequireSpecialChar = sec.RequireSpecialChar;
        MaxFailedAttempts = sec.MaxFailedAttempts;
        LockoutMinutes = sec.LockoutMinutes;

        await SyncSettings.LoadAsync();
    }

    /// <summary>
    /// Trims name and currency before sending, so spaces typed around them are not stored; any
    /// exception from the command becomes ErrorMessage instead of propagating.
    /// </summary>
    private async Task SaveAsync()
    {
        ErrorMessage = "";
        SuccessMessage = "";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var med = scope.ServiceProvider.GetRequiredService<IMediator>();
            await med.Send(new UpdateStationSettingsCommand(
                _stationCtx.StationId, StationName.Trim(), Currency.Trim(), CycleType, DeductAdvancesFromProfit));
            SuccessMessage = "تم حفظ الإعدادات بنجاح.";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    /// <summary>
    /// Persists the security values first, then applies them to the options of a UserManager
    /// resolved from a new scope; if Save throws, ApplyTo is not reached and only the error is
    /// shown.
    /// </summary>
    private async Task SaveSecurityAsync()
    {
        ErrorMessage = SuccessMessage = "";
        try
        {
            var sec = new SecuritySettings
            {
                PasswordMinLength = PasswordMinLength,
                RequireUppercase = RequireUppercase,
                RequireLowercase = RequireLowercase,
                RequireDigit = RequireDigit,
                RequireSpecialChar = RequireSpecialChar,
                MaxFailedAttempts = MaxFailedAttempts,
                LockoutMinutes = LockoutMinutes
            };
            sec.Save();

            using var scope = _scopeFactory.CreateScope();
            var um = scope.ServiceProvider.GetRequiredService<UserManager<FuelStation.Domain.Identity.AppUser>>();
            sec.ApplyTo(um.Options);

            SuccessMessage = "تم حفظ إعدادات الأمان بنجاح.";
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    /// <summary>
    /// Lets the user choose a target file, then asks the backup service to write there; cancelling
    /// the dialog leaves both backup messages empty.
    /// </summary>
    private async Task ExportBackupAsync()
    {
        BackupErrorMessage = BackupStatusMessage = "";
        // The suggested name carries the local time as yyyyMMdd-HHmmss, so repeated backups get
        // distinct names unless taken within the same second.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "حفظ نسخة احتياطية من قاعدة البيانات",
            Filter = "قاعدة بيانات SQLite (*.db)|*.db",
            FileName = $"FuelStation-Backup-{DateTime.Now:yyyyMMdd-HHmmss}.db"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var r = await _backupService.BackupAsync(dlg.FileName);
            // Size is shown in kilobytes with no decimals: 1536000 bytes / 1024.0 = 1500,
            // formatted by N0 with the culture's group separator.
            BackupStatusMessage = $"تم إنشاء النسخة الاحتياطية بنجاح ({r.SizeBytes / 1024.0:N0} كيلوبايت):\n{r.FilePath}";
        }
        catch (Exception ex)
        {
            BackupErrorMessage = "فشل إنشاء النسخة الاحتياطية: " + DescribeError(ex);
        }
    }

    /// <summary>
    /// Two cancel points come before anything is touched: the warning prompt, then the file dialog.
    /// </summary>
    private async Task ImportBackupAsync()
    {
        BackupErrorMessage = BackupStatusMessage = "";
        if (MessageBox.Show(
                "سيستبدل هذا الإجراء قاعدة البيانات الحالية بالكامل بمحتوى النسخة الاحتياطية المختارة.\n" +
                "سيُحفَظ تلقائياً نسخة أمان من القاعدة الحالية قبل الاستبدال، وسيُعاد تشغيل البرنامج فور نجاح الاستعادة.\n\n" +
                "هل تريد المتابعة؟",
                "تأكيد استعادة قاعدة البيانات", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "اختر ملف نسخة احتياطية لاستعادته",
            Filter = "قاعدة بيانات SQLite (*.db)|*.db|جميع الملفات (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The app restarts only after a successful restore; on failure the error is shown and
            // the current process keeps running.
            await _backupService.RestoreAsync(dlg.FileName);
            MessageBox.Show(
                "تمت استعادة قاعدة البيانات بنجاح. سيُعاد تشغيل البرنامج الآن لتحميل البيانات المستعادة.",
                "تمّت الاستعادة", MessageBoxButton.OK, MessageBoxImage.Information);
            RestartApplication();
        }
        catch (Exception ex)
        {
            BackupErrorMessage = "فشلت عملية الاستعادة: " + DescribeError(ex);
        }
    }

    /// <summary>
    /// Starts a new instance of the running executable when its path is known, then shuts the
    /// current application down either way; with an empty path the app just closes.
    /// </summary>
    private static void RestartApplication()
    {
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            System.Diagnostics.Process.Start(exe);
        }
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// IsCheckingUpdate stays true for the whole check and is cleared in finally, whichever path
    /// the method leaves by.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        IsCheckingUpdate = true;
        UpdateStatusMessage = "جاري التحقق من وجود تحديثات...";
        UpdateStatusIsGood = true;
        try
        {
            var info = await _updateService.CheckForUpdateAsync();
            // A null result is treated as a failed connection rather than as no update.
            if (info is null)
            {
                UpdateStatusMessage = "⚠️ تعذّر الاتصال بـ GitHub للتحقق من التحديثات.";
                UpdateStatusIsGood = false;
                return;
            }

            if (!info.IsNewer)
            {
                // An empty version means nothing has been published; otherwise the current version
                // is already the latest.
                UpdateStatusMessage = string.IsNullOrEmpty(info.Version)
                    ? "ℹ️ لا توجد إصدارات منشورة بعد على GitHub."
                    : $"✅ التطبيق محدَّث — الإصدار الحالي {CurrentAppVersion} هو الأحدث.";
                UpdateStatusIsGood = true;
                return;
            }

            // A newer version exists → automatically show the update window.
            UpdateStatusMessage = "🆕 يتوفر إصدار جديد: v" + info.Version;
            UpdateStatusIsGood = true;

            // The update window is shown modally on the UI dispatcher, so the command does not
            // finish until the window closes.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var win = new FuelStationSystem.Views.Update.UpdateWindow(_updateService, info);
                win.ShowDialog();
            });
        }
        catch (Exception ex)
        {
            // Any exception, including one raised while the update window is open, ends here as a
            // bad status.
            UpdateStatusMessage = "❌ خطأ: " + ex.Message;
            UpdateStatusIsGood = false;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    /// <summary>
    /// Opens the release URL through the shell so the system's default handler takes it; failures
    /// to start are swallowed.
    /// </summary>
    private void OpenReleasePage()
    {
        if (string.IsNullOrWhiteSpace(LatestReleaseUrl)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LatestReleaseUrl)
            {
                UseShellExecute = true
            });
        }
        catch { /* best-effort */ }
    }
}
