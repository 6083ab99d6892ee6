/*
 * Runs the licence screen: it shows the station's licence or trial status and accepts an
 * activation code. LoadAsync builds a request code from the station id and a device fingerprint,
 * and queries the licence status through MediatR in a fresh scope. It then passes the validity to
 * ILicenseGuardState and maps the status to display text and a colour. ActivateAsync checks the
 * entered code locally against the same station id and fingerprint, which yields an expiry, then
 * sends the activation and reloads. IsBusy and ActivationInput both feed ActivateCommand's
 * CanExecute, so their setters re-raise it.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Licensing;
using FuelStation.Infrastructure.Licensing;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace FuelStationSystem.ViewModels.Licensing;

public class LicenseViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// The same id feeds the request code, the status query and the activation command, so all
    /// three refer to one station.
    /// </summary>
    private readonly Guid _stationId;
    /// <summary>
    /// Held outside this view model; LoadAsync updates it after each status read that completes,
    /// including false when no licence exists.
    /// </summary>
    private readonly ILicenseGuardState _licenseGuard;

    // ── Status ────────────────────────────────────────────────────────────────

    private string _statusText = "جارٍ التحميل...";
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private string _statusColor = "#94a3b8";
    public string StatusColor
    {
        get => _statusColor;
        private set => SetProperty(ref _statusColor, value);
    }

    private bool _isActivated;
    public bool IsActivated
    {
        get => _isActivated;
        private set => SetProperty(ref _isActivated, value);
    }

    private bool _isTrialActive;
    public bool IsTrialActive
    {
        get => _isTrialActive;
        private set => SetProperty(ref _isTrialActive, value);
    }

    private int _daysRemaining;
    public int DaysRemaining
    {
        get => _daysRemaining;
        private set => SetProperty(ref _daysRemaining, value);
    }

    private string _trialEndDate = string.Empty;
    public string TrialEndDate
    {
        get => _trialEndDate;
        private set => SetProperty(ref _trialEndDate, value);
    }

    private string _activationExpiry = string.Empty;
    public string ActivationExpiry
    {
        get => _activationExpiry;
        private set => SetProperty(ref _activationExpiry, value);
    }

    // ── Activation ────────────────────────────────────────────────────────────

    private string _requestCode = string.Empty;
    public string RequestCode
    {
        get => _requestCode;
        private set => SetProperty(ref _requestCode, value);
    }

    private string _activationInput = string.Empty;
    public string ActivationInput
    {
        get => _activationInput;
        // Re-raising on every change keeps Activate disabled while the input is empty or
        // whitespace.
        set { SetProperty(ref _activationInput, value); ActivateCommand.RaiseCanExecuteChanged(); }
    }

    private string _activationError = string.Empty;
    public string ActivationError
    {
        get => _activationError;
        private set => SetProperty(ref _activationError, value);
    }

    private bool _hasError;
    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Activate stays disabled while a load or activation is running.
        private set { SetProperty(ref _isBusy, value); ActivateCommand.RaiseCanExecuteChanged(); }
    }

    // ── Commands ──────────────────────────────────────────────────────────────

    public AsyncRelayCommand LoadCommand     { get; }
    public AsyncRelayCommand ActivateCommand { get; }

    public RelayCommand CopyRequestCodeCommand { get; }

    // ── Constructor ───────────────────────────────────────────────────────────

    public LicenseViewModel(IServiceScopeFactory scopeFactory, Guid stationId, ILicenseGuardState licenseGuard)
    {
        _scopeFactory  = scopeFactory;
        _stationId     = stationId;
        _licenseGuard  = licenseGuard;

        LoadCommand = new AsyncRelayCommand(LoadAsync);
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, 
            () => !string.IsNullOrWhiteSpace(ActivationInput) && !IsBusy);
        // Needs a non-empty RequestCode, which exists only after LoadAsync computes it; that is
        // why LoadAsync re-raises this command's CanExecute.
        CopyRequestCodeCommand = new RelayCommand(() =>
            Clipboard.SetText(RequestCode),
            () => !string.IsNullOrEmpty(RequestCode));
    }

    // ── Load ──────────────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        IsBusy   = true;
        HasError = false;
        ActivationError = string.Empty;
        try
        {
            // Generate device request code
            var fp = DeviceFingerprint.Compute();
            // The request code is computed before the status query, so it is available even when
            // no licence is stored yet.
            RequestCode = LicenseCryptoService.GenerateRequestCode(_stationId, fp);
            CopyRequestCodeCommand.RaiseCanExecuteChanged();

            // Load license state
            using var scope  = _scopeFactory.CreateScope();
            var mediator     = scope.ServiceProvider.GetRequiredService<IMediator>();
            var status       = await mediator.Send(new GetLicenseStatusQuery(_stationId));

            // A null status means no licence is set up. The guard is set to invalid, and the other
            // status fields keep whatever values they held before.
            if (status is null)
            {
                StatusText  = "لم يتم تهيئة الترخيص";
                StatusColor = "#ef4444";
                _licenseGuard.Update(false);
                return;
            }

            _licenseGuard.Update(status.IsValid);
            IsActivated   = status.IsActivated;
            IsTrialActive = status.IsTrialActive;
            DaysRemaining = status.DaysRemaining;
            // Missing dates become empty strings; present dates use the year/month/day pattern.
            TrialEndDate  = status.TrialEndDate?.ToString("yyyy/MM/dd") ?? string.Empty;
            ActivationExpiry = status.Expires?.ToString("yyyy/MM/dd") ?? string.Empty;

            // The branch order sets the priority: an activated licence is described by its
            // validity even if the trial flag is also set. A trial counts only when there is no
            // activation, and every other case reports an ended trial.
            if (status.IsActivated)
            {
                StatusText  = status.IsValid ? "مُفعَّل ✓" : "منتهي الصلاحية ✗";
                StatusColor = status.IsValid ? "#16a34a" : "#ef4444";
            }
            else if (status.IsTrialActive)
            {
                StatusText  = $"تجربة مجانية — يتبقى {status.DaysRemaining} يوم";
                StatusColor = "#d97706";
            }
            else
            {
                StatusText  = "انتهت فترة التجربة ✗";
                StatusColor = "#ef4444";
            }
        }
        catch (Exception ex)
        {
            // Failures from fingerprinting, request-code generation or the query all land here,
            // and the guard is left unchanged in that case.
            ActivationError  = DescribeError(ex);
            HasError         = true;
        }
        finally { IsBusy = false; }
    }

    // ── Activate ──────────────────────────────────────────────────────────────

    private async Task ActivateAsync()
    {
        HasError        = false;
        ActivationError = string.Empty;
        IsBusy          = true;
        try
        {
            // Verify activation code locally before saving it
            var fp     = DeviceFingerprint.Compute();
            // Verification runs before any scope is created. If it throws, the catch shows the
            // error and nothing is sent; otherwise the returned expiry goes out with the trimmed
            // code.
            var expiry = LicenseCryptoService.VerifyActivationCode(
                ActivationInput.Trim(), _stationId, fp);

            using var scope = _scopeFactory.CreateScope();
            var mediator    = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new ActivateLicenseCommand(
                _stationId, ActivationInput.Trim(), fp, expiry));

            // Clearing the input re-raises CanExecute through the setter, so Activate stays
            // disabled until new text is entered.
            ActivationInput = string.Empty;
            // LoadAsync catches its own exceptions and resets HasError, so a failed reload shows
            // its error through LoadAsync rather than through this catch.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ActivationError = DescribeError(ex);
            HasError        = true;
        }
        finally { IsBusy = false; }
    }
}
