/*
 * Keeps a list of fuel records for the current accounting cycle, each holding a fuel type, a liter
 * count, a lump value and a reason, and lets the user add, edit and delete them. LoadAsync first
 * reads the current cycle id from ICurrentCycleService. It then sends its queries through a
 * mediator taken from a fresh DI scope, refills the observable collections and rebuilds
 * per-fuel-type totals. Selecting a record copies it into the form fields and turns on edit mode,
 * and SaveAsync uses that mode to choose between an update command and a record command. After
 * each successful write the form is cleared and everything is reloaded, so Items and Summary show
 * the stored data rather than local edits.
 */
using System.Collections.ObjectModel;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.FreeLiters;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Fuel;

public class FreeLitersViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory  _scopeFactory;
    private readonly ICurrentCycleService  _cycleService;
    /// <summary>
    /// Set only by LoadAsync and stamped onto every new record, so it stays Guid.Empty until the
    /// first load has finished.
    /// </summary>
    private Guid _currentCycleId;

    public ObservableCollection<FreeLitersDto> Items { get; } = new();
    public ObservableCollection<FuelTypeDto>   FuelTypes { get; } = new();
    /// <summary>
    /// Derived from Items by RecalcSummary, with one row per distinct FuelTypeName; nothing else
    /// writes to it.
    /// </summary>
    public ObservableCollection<FreeLitersSummaryRow> Summary { get; } = new();

    private FreeLitersDto? _selectedItem;
    public FreeLitersDto? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Setting null does not clear the form fields here; ClearForm resets them itself.
            SetProperty(ref _selectedItem, value);
            if (value is not null) PopulateForm(value);
            // DeleteCommand's CanExecute depends on a selection, so it has to be re-evaluated on
            // every change, including back to null.
            DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    // ── Form fields ───────────────────────────────────────────────────────────

    private Guid   _newFuelTypeId;
    public Guid NewFuelTypeId
    {
        get => _newFuelTypeId;
        set => SetProperty(ref _newFuelTypeId, value);
    }

    private decimal _newLiters;
    public decimal NewLiters
    {
        get => _newLiters;
        set => SetProperty(ref _newLiters, value);
    }

    private decimal _newLumpValue;
    public decimal NewLumpValue
    {
        get => _newLumpValue;
        set => SetProperty(ref _newLumpValue, value);
    }

    private string _newReason = string.Empty;
    public string NewReason
    {
        get => _newReason;
        set => SetProperty(ref _newReason, value);
    }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        // Only PopulateForm and ClearForm change this flag; SaveAsync combines it with
        // SelectedItem to pick update over insert.
        private set => SetProperty(ref _isEditing, value);
    }

    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    private string _successMessage = string.Empty;
    public string SuccessMessage
    {
        get => _successMessage;
        set => SetProperty(ref _successMessage, value);
    }

    private string _cycleLabel = string.Empty;
    public string CycleLabel
    {
        get => _cycleLabel;
        set => SetProperty(ref _cycleLabel, value);
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    public AsyncRelayCommand LoadCommand   { get; }
    public AsyncRelayCommand SaveCommand   { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand      ClearCommand  { get; }

    // ── Constructor ───────────────────────────────────────────────────────────

    public FreeLitersViewModel(IServiceScopeFactory scopeFactory,
                               ICurrentCycleService cycleService)
    {
        _scopeFactory = scopeFactory;
        _cycleService = cycleService;
        LoadCommand   = new AsyncRelayCommand(LoadAsync);
        SaveCommand   = new AsyncRelayCommand(SaveAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => SelectedItem is not null);
        ClearCommand  = new RelayCommand(ClearForm);
    }

    private async Task LoadAsync()
    {
        // Both messages are blanked at the start of every load; callers that report success
        // therefore assign their message after awaiting this method.
        ErrorMessage = SuccessMessage = string.Empty;
        _currentCycleId = await _cycleService.GetCurrentCycleIdAsync();

        // Services resolved from this scope are disposed when the method returns, so each load
        // gets its own instances.
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        // Fuel types
        var fuelTypes = await mediator.Send(new GetFuelTypesQuery());
        FuelTypes.Clear();
        foreach (var ft in fuelTypes) FuelTypes.Add(ft);

        // Free liters for current cycle
        var items = await mediator.Send(new GetFreeLitersQuery(_currentCycleId));
        Items.Clear();
        foreach (var i in items) Items.Add(i);

        RecalcSummary();
        // Guid.ToString() uses the default hyphenated format, so the first eight characters are
        // its first group; for example 3f2a9c1b-7d4e-... shows as 3f2a9c1b followed by the
        // ellipsis.
        CycleLabel = $"الدورة الحالية — {_currentCycleId.ToString()[..8]}...";
    }

    private void RecalcSummary()
    {
        Summary.Clear();
        // Records are grouped by name and ordered by the name key. For example, Diesel 10 L/5 and
        // Diesel 4 L/2 plus Petrol 3 L/1 give the rows Diesel 14/7 and Petrol 3/1.
        var grouped = Items.GroupBy(i => i.FuelTypeName).OrderBy(g => g.Key);
        foreach (var g in grouped)
            Summary.Add(new FreeLitersSummaryRow
            {
                FuelTypeName = g.Key,
                TotalLiters  = g.Sum(i => i.Liters),
                TotalValue   = g.Sum(i => i.LumpValue)
            });
    }

    /// <summary>
    /// Runs from the SelectedItem setter and enters edit mode, so the next save updates this record
    /// instead of adding a new one.
    /// </summary>
    private void PopulateForm(FreeLitersDto dto)
    {
        NewFuelTypeId = dto.FuelTypeId;
        NewLiters     = dto.Liters;
        NewLumpValue  = dto.LumpValue;
        NewReason     = dto.Reason;
        IsEditing     = true;
        ErrorMessage  = SuccessMessage = string.Empty;
    }

    private void ClearForm()
    {
        // Clearing the selection first also re-evaluates DeleteCommand, which disables it; the
        // fields below then return to their defaults.
        SelectedItem  = null;
        NewFuelTypeId = Guid.Empty;
        NewLiters     = 0;
        NewLumpValue  = 0;
        NewReason     = string.Empty;
        IsEditing     = false;
        ErrorMessage  = SuccessMessage = string.Empty;
    }

    private async Task SaveAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        // Validation runs before any scope is created. Guid.Empty means no fuel type was chosen,
        // and zero liters is accepted because only negative values are rejected.
        if (NewFuelTypeId == Guid.Empty) { ErrorMessage = "يرجى اختيار نوع الوقود"; return; }
        if (NewLiters < 0) { ErrorMessage = "عدد اللترات لا يمكن أن يكون سالباً"; return; }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            string success;
            // If the view clears SelectedItem without going through ClearForm, IsEditing stays
            // true; the null check then routes the save to a new record.
            if (IsEditing && SelectedItem is not null)
            {
                await mediator.Send(new UpdateFreeLitersCommand(
                    SelectedItem.Id, NewFuelTypeId, NewLiters, NewLumpValue, NewReason));
                success = "تم تحديث السجل ✓";
            }
            else
            {
                // The cycle id comes from the last LoadAsync rather than from a fresh lookup.
                await mediator.Send(new RecordFreeLitersCommand(
                    NewFuelTypeId, _currentCycleId, NewLiters, NewLumpValue, NewReason));
                success = "تم حفظ السجل ✓";
            }
            ClearForm();
            await LoadAsync();
            // ClearForm and LoadAsync both blank the messages, so the success text is set last to
            // keep it on screen.
            SuccessMessage = success;
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteAsync()
    {
        // Returns quietly when nothing is selected, which matches DeleteCommand's CanExecute.
        if (SelectedItem is null) return;
        ErrorMessage = SuccessMessage = string.Empty;
        // The modal box blocks until the user answers; any answer other than Yes ends the method
        // without sending anything.
        if (System.Windows.MessageBox.Show(
            $"هل تريد حذف اللترات المجانية لـ {SelectedItem.FuelTypeName}؟",
            "تأكيد الحذف",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new DeleteFreeLitersCommand(SelectedItem.Id));
            ClearForm();
            await LoadAsync();
            SuccessMessage = "تم الحذف بنجاح ✓";
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }
}

// ── Summary row helper ────────────────────────────────────────────────────────

public class FreeLitersSummaryRow
{
    /// <summary>
    /// This is the group key from RecalcSummary; the two totals are the sums of Liters and
    /// LumpValue across that group.
    /// </summary>
    public string  FuelTypeName { get; init; } = "";
    public decimal TotalLiters  { get; init; }
    public decimal TotalValue   { get; init; }
}
