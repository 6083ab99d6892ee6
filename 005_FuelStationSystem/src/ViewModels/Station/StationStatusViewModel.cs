/*
 * Backs a station-status screen. LoadAsync sends a GetStationStatusQuery through a MediatR
 * mediator taken from a fresh DI scope, then fills the text properties and adds one
 * FuelAvailabilityRow per fuel type, each row holding commands bound back to this view model. The
 * open toggle and the details save both send UpdateStationStatusCommand with the full set of hours
 * and coordinates, which ParseTimes and ParseCoordinates read from the text boxes. Per-fuel
 * toggles and auto-off times go out as their own commands. Every action clears both messages first
 * and reports a failure through ErrorMessage.
 */
using FuelStation.Application.Features.Stations.StationStatus;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FuelStationSystem.ViewModels.Station;

/// <summary>
/// One fuel type's row on the screen; it raises PropertyChanged itself so bound cells follow when
/// the view model changes the availability or the auto-off text.
/// </summary>
public class FuelAvailabilityRow : System.ComponentModel.INotifyPropertyChanged
{
    public Guid FuelTypeId { get; init; }
    public string FuelTypeName { get; init; } = "";
    private bool _isAvailable = true;
    private string _autoOffTimeText = "";

    public bool IsAvailable
    {
        get => _isAvailable;
        // StatusLabel is computed from IsAvailable, so both names are raised; assigning the same
        // value raises nothing.
        set { if (_isAvailable == value) return; _isAvailable = value; OnPropertyChanged(nameof(IsAvailable)); OnPropertyChanged(nameof(StatusLabel)); }
    }

    public string StatusLabel => IsAvailable ? "✅ متوفر" : "⛔ غير متوفر";

    public string AutoOffTimeText
    {
        get => _autoOffTimeText;
        set { if (_autoOffTimeText == value) return; _autoOffTimeText = value; OnPropertyChanged(nameof(AutoOffTimeText)); }
    }

    /// <summary>
    /// Assigned by StationStatusViewModel.LoadAsync after the row is built, with lambdas that
    /// capture this row.
    /// </summary>
    public ICommand? ToggleCommand { get; set; }
    public ICommand? SaveAutoOffCommand { get; set; }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

public class StationStatusViewModel : ViewModelBase
{
    /// <summary>
    /// A new scope is created for each operation, so the mediator and its scoped services live only
    /// for that one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Guid _stationId;

    private string _stationName = "";
    private bool _isOpen = true;
    private string _openingTimeText = "";
    private string _closingTimeText = "";
    private string _latitudeText = "";
    private string _longitudeText = "";
    private bool _isBusy;
    private string _errorMessage = "";
    private string _successMessage = "";

    public string StationName { get => _stationName; set => SetProperty(ref _stationName, value); }
    public bool IsOpen
    {
        get => _isOpen;
        // Only OpenStatusLabel is raised here; code that changes IsOpen raises ToggleButtonLabel
        // itself.
        set { if (SetProperty(ref _isOpen, value)) OnPropertyChanged(nameof(OpenStatusLabel)); }
    }
    public string OpenStatusLabel => IsOpen ? "🟢 المحطة مفتوحة الآن" : "🔴 المحطة مغلقة الآن";
    public string ToggleButtonLabel => IsOpen ? "إغلاق المحطة" : "فتح المحطة";

    public string OpeningTimeText { get => _openingTimeText; set => SetProperty(ref _openingTimeText, value); }
    public string ClosingTimeText { get => _closingTimeText; set => SetProperty(ref _closingTimeText, value); }
    public string LatitudeText { get => _latitudeText; set => SetProperty(ref _latitudeText, value); }
    public string LongitudeText { get => _longitudeText; set => SetProperty(ref _longitudeText, value); }

    /// <summary>
    /// Set only by LoadAsync; the other commands leave it unchanged.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    public ObservableCollection<FuelAvailabilityRow> FuelRows { get; } = new();

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand ToggleOpenCommand { get; }
    public AsyncRelayCommand SaveDetailsCommand { get; }

    public StationStatusViewModel(IServiceScopeFactory scopeFactory, Guid stationId)
    {
        _scopeFactory = scopeFactory;
        _stationId = stationId;

        LoadCommand = new AsyncRelayCommand(LoadAsync);
        ToggleOpenCommand = new AsyncRelayCommand(ToggleOpenAsync);
        SaveDetailsCommand = new AsyncRelayCommand(SaveDetailsAsync);
    }

    public async Task LoadAsync()
    {
        // Messages from an earlier action are cleared so only this load's outcome shows.
        ErrorMessage = SuccessMessage = "";
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            var status = await mediator.Send(new GetStationStatusQuery(_stationId));

            StationName         = status.Name;
            IsOpen              = status.IsOpen;
            // IsOpen's setter does not announce ToggleButtonLabel, so it is raised here; without
            // this the button text would keep the previous state.
            OnPropertyChanged(nameof(ToggleButtonLabel));

            // A missing time becomes an empty box; a set one is shown as hours and minutes with a
            // colon, e.g. 7:30 in the morning as "07:30", which ParseTimes reads back.
            OpeningTimeText     = status.OpeningTime?.ToString(@"HH\:mm") ?? "";
            ClosingTimeText     = status.ClosingTime?.ToString(@"HH\:mm") ?? "";
            // Invariant culture keeps "." as the decimal point, e.g. 24.5 stays "24.5" under any
            // UI culture, matching the invariant parse in ParseCoordinates.
            LatitudeText        = status.Latitude?.ToString(CultureInfo.InvariantCulture) ?? "";
            LongitudeText       = status.Longitude?.ToString(CultureInfo.InvariantCulture) ?? "";

            // Rows from an earlier load are dropped before the new set is added, so repeated loads
            // don't duplicate fuel types.
            FuelRows.Clear();
            foreach (var fa in status.FuelAvailability)
            {
                // IsAvailable is set in the initializer before anything subscribes, so no change
                // events reach the UI from building the row.
                var row = new FuelAvailabilityRow
                {
                    FuelTypeId          = fa.FuelTypeId,
                    FuelTypeName        = fa.FuelTypeName,
                    IsAvailable         = fa.IsAvailable,
                    AutoOffTimeText     = fa.AutoUnavailableTime?.ToString(@"HH\:mm") ?? ""
                };
                // Each command captures its own row, so a click acts on that fuel type's id and
                // updates only that row.
                row.ToggleCommand = new AsyncRelayCommand(() => ToggleFuelAvailabilityAsync(row));
                row.SaveAutoOffCommand = new AsyncRelayCommand(() => SaveFuelAutoOffAsync(row));
                FuelRows.Add(row);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleOpenAsync()
    {
        ErrorMessage = SuccessMessage = "";
        // The target state is taken before the await, and IsOpen flips only after the command
        // succeeds, so a failure leaves the label on the stored state.
        bool newValue = !IsOpen;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // The update command also carries the hours and coordinates, so they are sent as
            // currently typed; a malformed box throws here, lands in the catch, and the station is
            // not toggled.
            var (open, close) = ParseTimes();
            var (lat, lng) = ParseCoordinates();
            await mediator.Send(new UpdateStationStatusCommand(_stationId, newValue, open, close, lat, lng));
            IsOpen = newValue;
            OnPropertyChanged(nameof(ToggleButtonLabel));
            SuccessMessage = newValue ? "تم فتح المحطة ✓" : "تم إغلاق المحطة ✓";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task SaveDetailsAsync()
    {
        ErrorMessage = SuccessMessage = "";
        try
        {
            // Parsing comes before the scope is created, so invalid input fails without reaching
            // the mediator; IsOpen is sent unchanged.
            var (open, close) = ParseTimes();
            var (lat, lng) = ParseCoordinates();

            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new UpdateStationStatusCommand(_stationId, IsOpen, open, close, lat, lng));
            SuccessMessage = "تم حفظ أوقات الدوام والموقع ✓";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task ToggleFuelAvailabilityAsync(FuelAvailabilityRow row)
    {
        ErrorMessage = SuccessMessage = "";
        // As with the station toggle, the row changes only after SetFuelAvailabilityCommand
        // returns without throwing.
        bool newValue = !row.IsAvailable;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new SetFuelAvailabilityCommand(_stationId, row.FuelTypeId, newValue));
            row.IsAvailable = newValue;
            SuccessMessage = $"تم تحديث حالة {row.FuelTypeName} ✓";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task SaveFuelAutoOffAsync(FuelAvailabilityRow row)
    {
        ErrorMessage = SuccessMessage = "";
        // Example: "16:30" becomes 16:30 and schedules a daily auto-off; an empty box gives null,
        // which the success message reports as cancelling it.
        TimeOnly? autoOffTime = TimeOnly.TryParse(row.AutoOffTimeText, CultureInfo.InvariantCulture, out var t) ? t : null;
        // A time that was typed but can't be read is refused; only an empty box cancels the
        // schedule.
        if (autoOffTime is null && !string.IsNullOrWhiteSpace(row.AutoOffTimeText))
        { ErrorMessage = "صيغة الوقت غير صحيحة، استخدم HH:mm."; return; }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new SetFuelAutoOffTimeCommand(_stationId, row.FuelTypeId, autoOffTime));
            SuccessMessage = autoOffTime.HasValue
                ? $"سيُغلَق {row.FuelTypeName} تلقائياً يومياً عند {autoOffTime:HH\\:mm} ✓"
                : $"تم إلغاء الإغلاق التلقائي لـ {row.FuelTypeName} ✓";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    /// <summary>
    /// Each time is parsed on its own and may be null when its box is empty; the exception is
    /// caught by the calling command, which shows its message.
    /// </summary>
    private (TimeOnly? Open, TimeOnly? Close) ParseTimes()
    {
        TimeOnly? open  = TimeOnly.TryParse(OpeningTimeText, CultureInfo.InvariantCulture, out var o) ? o : null;
        TimeOnly? close = TimeOnly.TryParse(ClosingTimeText, CultureInfo.InvariantCulture, out var c) ? c : null;
        // A time that was typed but can't be read is refused, so the stored hours are not erased;
        // an empty box clears them.
        if ((open is null && !string.IsNullOrWhiteSpace(OpeningTimeText)) || (close is null && !string.IsNullOrWhiteSpace(ClosingTimeText)))
            throw new InvalidOperationException("صيغة وقت الدوام غير صحيحة، استخدم HH:mm.");
        return (open, close);
    }

    /// <summary>
    /// The Float style allows a sign, a decimal point, an exponent and surrounding spaces. Example:
    /// "95" parses but is above 90 and throws, "-33.9" passes, and an empty box yields null and
    /// passes.
    /// </summary>
    private (double? Lat, double? Lng) ParseCoordinates()
    {
        double? lat = double.TryParse(LatitudeText, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var la) ? la : null;
        double? lng = double.TryParse(LongitudeText, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var lo) ? lo : null;
        // A coordinate that can't be read or lies outside ±90 / ±180 is refused; an empty box
        // clears it.
        if ((lat is null && !string.IsNullOrWhiteSpace(LatitudeText)) || (lng is null && !string.IsNullOrWhiteSpace(LongitudeText))
            || lat is < -90 or > 90 || lng is < -180 or > 180)
            throw new InvalidOperationException("الإحداثيات غير صحيحة: خط العرض بين -90 و 90 وخط الطول بين -180 و 180.");
        return (lat, lng);
    }
}
