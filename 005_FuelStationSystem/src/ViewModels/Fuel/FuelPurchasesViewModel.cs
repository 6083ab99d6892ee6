/*
 * Drives a WPF screen that lists a station's fuel purchases, adds, edits and deletes them, and
 * exports a PDF report. Each command opens its own DI scope, resolves MediatR and sends one or
 * more queries or commands, then calls LoadAsync to refresh the views. LoadAsync refills fuel
 * types and tanks, fetches purchases into a cached list and rebuilds per-type totals from it. The
 * ShowAllCycles toggle only re-filters that cache through ApplyCycleFilter, so it needs no round
 * trip. The add and edit forms keep received quantity tracking ordered quantity until the user
 * changes it, and they derive shortage and total cost from their inputs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.Tanks;
using FuelStation.Application.Features.Fuel.FuelPurchases;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Reports;
using FuelStation.Infrastructure.Reports;
using FuelStationSystem.Common;
using FluentValidation;
using Microsoft.Win32;
using System.Windows;

namespace FuelStationSystem.ViewModels.Fuel;

/// <summary>
/// One grid row of totals for a single fuel type name, filled by LoadAsync from every loaded
/// purchase in that group.
/// </summary>
public class PurchaseSummaryRow
{
    public string  FuelTypeName  { get; init; } = "";
    public decimal TotalQty      { get; init; }
    public decimal TotalReceived { get; init; }
    public decimal TotalShortage { get; init; }
    public decimal TotalCost     { get; init; }
}

/// <summary>
/// Acts as the binding target for the purchases view; the collections it exposes are cleared and
/// refilled on each load rather than patched in place.
/// </summary>
public class FuelPurchasesViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationContext      _stationContext;
    private readonly ICurrentCycleService _cycleService;

    /// <summary>
    /// Set at the start of each LoadAsync and read by ApplyCycleFilter, so it matches the cycle
    /// from the most recent load.
    /// </summary>
    private Guid _currentCycleId;

    // ── Filters ──────────────────────────────────────────
    private TankDto? _filterTank;
    /// <summary>
    /// A change starts a reload without awaiting it, so a null value fetches the whole station and
    /// a tank fetches that tank's purchases.
    /// </summary>
    public TankDto? FilterTank
    {
        get => _filterTank;
        set { if (SetProperty(ref _filterTank, value)) _ = LoadAsync(); }
    }

    private bool _showAllCycles;
    public bool ShowAllCycles
    {
        get => _showAllCycles;
        set { if (SetProperty(ref _showAllCycles, value)) ApplyCycleFilter(); }
    }

    // ── Add new ──────────────────────────────────────────
    private Guid _newFuelTypeId;
    /// <summary>
    /// Picks the first loaded tank whose fuel type matches, or Guid.Empty when none does, so Tanks
    /// must already be loaded for a tank to be chosen.
    /// </summary>
    public Guid NewFuelTypeId
    {
        get => _newFuelTypeId;
        set
        {
            if (SetProperty(ref _newFuelTypeId, value))
            {
                var tank = Tanks.FirstOrDefault(t => t.FuelTypeId == value);
                NewTankId = tank?.Id ?? Guid.Empty;
            }
        }
    }

    private Guid _newTankId;
    public Guid NewTankId { get => _newTankId; set => SetProperty(ref _newTankId, value); }

    private decimal _newQty;
    /// <summary>
    /// Received quantity follows this value while the two are equal. For example, with both at 0,
    /// setting 1000 also sets received to 1000; if the user then enters 980, a later change to 1200
    /// leaves received at 980, and the shortage becomes 220.
    /// </summary>
    public decimal NewQty
    {
        get => _newQty;
        set
        {
            var prev = _newQty;
            if (SetProperty(ref _newQty, value))
            {
                if (_newReceivedQty == prev) NewReceivedQty = value;
                OnPropertyChanged(nameof(NewShortageQty));
                OnPropertyChanged(nameof(NewTotalCost));
            }
        }
    }

    private decimal _newReceivedQty;
    public decimal NewReceivedQty
    {
        get => _newReceivedQty;
        set { SetProperty(ref _newReceivedQty, value); OnPropertyChanged(nameof(NewShortageQty)); }
    }
    /// <summary>
    /// Ordered minus received, so 1000 ordered and 980 received gives 20; this is negative when
    /// more is received than ordered.
    /// </summary>
    public decimal NewShortageQty => NewQty - NewReceivedQty;

    private string _newShortageNotes = string.Empty;
    public string NewShortageNotes { get => _newShortageNotes; set => SetProperty(ref _newShortageNotes, value); }

    private decimal _newUnitCost;
    public decimal NewUnitCost
    {
        get => _newUnitCost;
        set { SetProperty(ref _newUnitCost, value); OnPropertyChanged(nameof(NewTotalCost)); }
    }
    /// <summary>
    /// Uses ordered quantity, not received, so 1000 × 2.5 gives 2500 even when there is a shortage.
    /// </summary>
    public decimal NewTotalCost => NewQty * NewUnitCost;

    private DateOnly _newDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly NewDate { get => _newDate; set => SetProperty(ref _newDate, value); }

    // ── Messages ─────────────────────────────────────────
    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    private string _successMessage = string.Empty;
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    // ── Collections ──────────────────────────────────────
    public ObservableCollection<FuelPurchaseDto>   Items         { get; } = [];
    public ObservableCollection<FuelTypeDto>       FuelTypes     { get; } = [];
    public ObservableCollection<TankDto>           Tanks         { get; } = [];
    /// <summary>
    /// Built from every loaded row, so these totals ignore the ShowAllCycles filter applied to
    /// Items.
    /// </summary>
    public ObservableCollection<PurchaseSummaryRow> PurchaseSummaries { get; } = [];

    // Keeps all fetched rows (across both modes) so we can filter client-side on toggle
    private readonly List<FuelPurchaseDto> _allLoadedItems = [];

    // ── Selected / Edit target ───────────────────────────
    private FuelPurchaseDto? _selectedItem;
    /// <summary>
    /// Copies the chosen row into the edit fields; clearing the selection leaves those fields
    /// holding their last values.
    /// </summary>
    public FuelPurchaseDto? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value) && value is not null)
            {
                EditFuelTypeId       = value.FuelTypeId;
                EditTankId           = value.TankId;
                EditQty              = value.Qty;
                EditReceivedQty      = value.ReceivedQty;
                EditShortageNotes    = value.ShortageNotes ?? "";
                EditUnitCost         = value.UnitCost;
                EditDate             = value.Date;
            }
            // Raised on every set, including null, so bindings on IsEditing update when the
            // selection is cleared.
            OnPropertyChanged(nameof(IsEditing));
        }
    }

    public bool IsEditing => _selectedItem is not null;

    // ── Edit fields ──────────────────────────────────────
    private Guid _editFuelTypeId;
    public Guid EditFuelTypeId { get => _editFuelTypeId; set => SetProperty(ref _editFuelTypeId, value); }

    private Guid _editTankId;
    public Guid EditTankId { get => _editTankId; set => SetProperty(ref _editTankId, value); }

    private decimal _editQty;
    /// <summary>
    /// Applies the same follow-while-equal rule to received quantity as NewQty does, so selecting a
    /// row with a shortage keeps its received value when quantity is later changed.
    /// </summary>
    public decimal EditQty
    {
        get => _editQty;
        set
        {
            var prev = _editQty;
            if (SetProperty(ref _editQty, value))
            {
                if (_editReceivedQty == prev) EditReceivedQty = value;
                OnPropertyChanged(nameof(EditShortageQty));
                OnPropertyChanged(nameof(EditTotalCost));
            }
        }
    }

    private decimal _editReceivedQty;
    public decimal EditReceivedQty
    {
        get => _editReceivedQty;
        set { SetProperty(ref _editReceivedQty, value); OnPropertyChanged(nameof(EditShortageQty)); }
    }
    public decimal EditShortageQty => EditQty - EditReceivedQty;

    private string _editShortageNotes = string.Empty;
    public string EditShortageNotes { get => _editShortageNotes; set => SetProperty(ref _editShortageNotes, value); }

    private decimal _editUnitCost;
    public decimal EditUnitCost
    {
        get => _editUnitCost;
        set { SetProperty(ref _editUnitCost, value); OnPropertyChanged(nameof(EditTotalCost)); }
    }
    public decimal EditTotalCost => EditQty * EditUnitCost;

    private DateOnly _editDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly EditDate { get => _editDate; set => SetProperty(ref _editDate, value); }

    public AsyncRelayCommand LoadCommand   { get; }
    public AsyncRelayCommand AddCommand    { get; }
    public AsyncRelayCommand UpdateCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand PrintCommand  { get; }

    /// <summary>
    /// Commands only wrap the private methods; nothing loads until LoadCommand runs or FilterTank
    /// changes.
    /// </summary>
    public FuelPurchasesViewModel(IServiceScopeFactory scopeFactory, IStationContext stationContext, ICurrentCycleService cycleService)
    {
        _scopeFactory   = scopeFactory;
        _stationContext = stationContext;
        _cycleService   = cycleService;
        LoadCommand   = new AsyncRelayCommand(LoadAsync);
        AddCommand    = new AsyncRelayCommand(AddAsync);
        UpdateCommand = new AsyncRelayCommand(UpdateAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        PrintCommand  = new AsyncRelayCommand(PrintAsync);
    }

    /// <summary>
    /// Clears both messages first, which means a reload after a successful add, update or delete
    /// would erase that success text if it ran in this order; those methods set the message before
    /// calling this.
    /// </summary>
    private async Task LoadAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        _currentCycleId = await _cycleService.GetCurrentCycleIdAsync();
        // The scope, and every service resolved from it, is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        var types = await mediator.Send(new GetFuelTypesQuery());
        FuelTypes.Clear(); foreach (var t in types) FuelTypes.Add(t);

        var tanks = await mediator.Send(new GetTanksQuery(_stationContext.StationId));
        Tanks.Clear(); foreach (var t in tanks) Tanks.Add(t);

        // Always fetch ALL — filter client-side via ApplyCycleFilter
        var all = FilterTank is null
            ? await mediator.Send(new GetAllFuelPurchasesQuery(_stationContext.StationId))
            : await mediator.Send(new GetFuelPurchasesQuery(FilterTank.Id));

        // The cache is replaced rather than merged, so rows from a previous tank filter do not
        // linger.
        _allLoadedItems.Clear();
        _allLoadedItems.AddRange(all);

        // Must run after the cache is refilled and after _currentCycleId is updated, or Items
        // would show stale rows or the wrong cycle.
        ApplyCycleFilter();

        PurchaseSummaries.Clear();
        // Groups by name, not id, and orders alphabetically; an empty load leaves the summary grid
        // empty.
        foreach (var g in _allLoadedItems.GroupBy(p => p.FuelTypeName).OrderBy(g => g.Key))
            PurchaseSummaries.Add(new PurchaseSummaryRow
            {
                FuelTypeName  = g.Key,
                TotalQty      = g.Sum(p => p.Qty),
                TotalReceived = g.Sum(p => p.ReceivedQty),
                TotalShortage = g.Sum(p => p.ShortageQty),
                TotalCost     = g.Sum(p => p.TotalCost),
            });
    }

    /// <summary>
    /// Shows every cached row when ShowAllCycles is on, otherwise only rows whose CycleId equals
    /// the cycle read at the last load.
    /// </summary>
    private void ApplyCycleFilter()
    {
        Items.Clear();
        foreach (var item in ShowAllCycles
            ? _allLoadedItems
            : _allLoadedItems.Where(p => p.CycleId == _currentCycleId))
            Items.Add(item);
    }

    /// <summary>
    /// Validation failures are joined one per line into ErrorMessage; any other exception is passed
    /// to DescribeError.
    /// </summary>
    private async Task AddAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // Reads the cycle again instead of reusing _currentCycleId, so a purchase is filed
            // under the cycle current at save time.
            var cycleId  = await _cycleService.GetCurrentCycleIdAsync();
            await mediator.Send(new AddFuelPurchaseCommand(
                NewFuelTypeId, NewTankId, NewQty, NewUnitCost, NewDate, cycleId,
                NewReceivedQty,
                string.IsNullOrWhiteSpace(NewShortageNotes) ? null : NewShortageNotes));
            // Quantity is reset before received quantity because, when they differ, the follow
            // rule would not clear received; for example, 1000 and 980 gives 0 and 980 until the
            // explicit reset. Date, fuel type and tank are kept for the next entry.
            NewQty = 0; NewReceivedQty = 0; NewShortageNotes = ""; NewUnitCost = 0;
            SuccessMessage = "تمت إضافة المشتريات بنجاح ✓";
            await LoadAsync();
        }
        catch (ValidationException ex) { ErrorMessage = string.Join("\n", ex.Errors.Select(e => e.ErrorMessage)); }
        catch (Exception ex)           { ErrorMessage = DescribeError(ex); }
    }

    private async Task UpdateAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        // Without a selection nothing is sent and no message is shown.
        if (SelectedItem is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new UpdateFuelPurchaseCommand(
                SelectedItem.Id, EditFuelTypeId, EditTankId,
                EditQty, EditUnitCost, EditDate,
                EditReceivedQty,
                string.IsNullOrWhiteSpace(EditShortageNotes) ? null : EditShortageNotes));
            SuccessMessage = "تم تحديث عملية الشراء بنجاح ✓";
            await LoadAsync();
        }
        catch (ValidationException ex) { ErrorMessage = string.Join("\n", ex.Errors.Select(e => e.ErrorMessage)); }
        catch (Exception ex)           { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        if (SelectedItem is null) return;
        // Only a Yes answer continues; any other answer returns with both messages already
        // cleared.
        if (MessageBox.Show($"حذف عملية شراء «{SelectedItem.FuelTypeName}» بكمية {SelectedItem.Qty:N0} لتر؟",
            "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new DeleteFuelPurchaseCommand(SelectedItem.Id));
            // Clears the selection before reloading so the edit panel does not hold a row that no
            // longer exists.
            SelectedItem = null;
            SuccessMessage = "تم حذف عملية الشراء بنجاح ✓";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    /// <summary>
    /// Clears only ErrorMessage, so any earlier success text stays visible.
    /// </summary>
    private async Task PrintAsync()
    {
        ErrorMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // Requests the report for the whole station, regardless of the tank filter or the
            // cycle toggle.
            var data = await mediator.Send(new GetFuelPurchasesReportQuery(_stationContext.StationId));
            // The PDF bytes are built before the save dialog opens, so they are discarded if the
            // user cancels.
            var pdf  = PdfReportService.GenerateFuelPurchasesReport(data);

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter   = "PDF|*.pdf",
                FileName = $"مشتريات_الوقود_{DateOnly.FromDateTime(DateTime.Today):yyyyMM}.pdf",
                DefaultExt = ".pdf"
            };
            // ShowDialog returns a nullable bool, so comparing to true treats both cancel and null
            // as no save.
            if (dialog.ShowDialog() == true)
            { File.WriteAllBytes(dialog.FileName, pdf); 
                // Opens the saved file with the shell's default handler for .pdf files; a failure
                // here is reported through ErrorMessage after the file has already been written.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }
}
