/*
 * Shows one editable sell price per fuel type for the current accounting cycle and saves the whole
 * set. LoadAsync resolves the cycle id, reads the cycle's start date directly from IAppDbContext,
 * and fetches the fuel types and this cycle's prices through MediatR. When the cycle has no prices
 * yet, the last closed cycle's prices for the station fill the rows instead, and IsCarriedForward
 * is raised. SaveAllAsync sends one SetFuelPriceCommand for each row with a positive price and
 * collects failures per row instead of stopping. It reloads only when every send succeeded.
 */
using System.Collections.ObjectModel;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.FuelPrices;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Fuel;

public class FuelPricesViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory  _scopeFactory;
    private readonly ICurrentCycleService  _cycleService;
    private readonly IStationContext       _stationContext;
    /// <summary>
    /// Set by LoadAsync; SaveAllAsync stamps every price with it, so a load has to happen before
    /// saving.
    /// </summary>
    private Guid _currentCycleId;

    public ObservableCollection<FuelPriceRow> Rows { get; } = new();

    private string _cycleLabel = string.Empty;
    public string CycleLabel
    {
        get => _cycleLabel;
        set => SetProperty(ref _cycleLabel, value);
    }

    private string _cycleStartDateText = string.Empty;
    public string CycleStartDateText
    {
        get => _cycleStartDateText;
        set => SetProperty(ref _cycleStartDateText, value);
    }

    /// <summary>
    /// True only when the current cycle has no prices and the last closed cycle supplied at least
    /// one.
    /// </summary>
    private bool _isCarriedForward;
    public bool IsCarriedForward
    {
        get => _isCarriedForward;
        set => SetProperty(ref _isCarriedForward, value);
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

    // ── Commands ─────────────────────────────────────────────────────────────

    public AsyncRelayCommand LoadCommand    { get; }
    public AsyncRelayCommand SaveAllCommand { get; }

    // ── Constructor ───────────────────────────────────────────────────────────

    public FuelPricesViewModel(IServiceScopeFactory scopeFactory,
                               ICurrentCycleService cycleService,
                               IStationContext stationContext)
    {
        _scopeFactory    = scopeFactory;
        _cycleService = cycleService;
        _stationContext  = stationContext;
        LoadCommand      = new AsyncRelayCommand(LoadAsync);
        SaveAllCommand   = new AsyncRelayCommand(SaveAllAsync);
    }

    private async Task LoadAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        // Reset at the start of each load; only the fallback branch below can set it again.
        IsCarriedForward = false;
        _currentCycleId  = await _cycleService.GetCurrentCycleIdAsync();
        CycleLabel       = "الدورة الحالية";

        using var scope = _scopeFactory.CreateScope();
        var mediator    = scope.ServiceProvider.GetRequiredService<IMediator>();
        // Resolved from the same scope as the mediator and used only for the start-date lookup.
        var db          = scope.ServiceProvider.GetRequiredService<IAppDbContext>();

        // Show cycle start date
        var cycle = await db.AccountingCycles
            .FirstOrDefaultAsync(c => c.Id == _currentCycleId);
        CycleStartDateText = cycle != null
            ? $"فتحت في: {cycle.StartDate:yyyy/MM/dd}" : "";

        // Fuel types
        var fuelTypes = await mediator.Send(new GetFuelTypesQuery());

        // Current cycle prices
        var currentPrices = await mediator.Send(
            new GetFuelPricesQuery(_currentCycleId));

        // If no prices for current cycle → load last closed cycle as reference
        var previousPrices = new List<FuelPriceDto>();
        // The fallback runs only when the current cycle has no price at all. If it has even one,
        // fuel types without a price show 0 instead of the old value.
        if (currentPrices.Count == 0)
        {
            previousPrices = await mediator.Send(
                new GetLastClosedCyclePricesQuery(_stationContext.StationId));
            IsCarriedForward = previousPrices.Count > 0;
        }

        var priceSource = currentPrices.Count > 0 ? currentPrices : previousPrices;

        Rows.Clear();
        foreach (var ft in fuelTypes)
        {
            // Example: with no current prices and a previous Diesel price of 1.25, the Diesel row
            // shows 1.25 with PriceId Guid.Empty, and a type missing from both lists shows 0.
            var sourcePrice = priceSource.FirstOrDefault(p => p.FuelTypeId == ft.Id);
            Rows.Add(new FuelPriceRow
            {
                FuelTypeId   = ft.Id,
                FuelTypeName = ft.Name,
                // PriceId is set only if price already exists in current cycle
                PriceId = currentPrices.FirstOrDefault(p => p.FuelTypeId == ft.Id)?.Id
                          ?? Guid.Empty,
                SellPrice = sourcePrice?.SellPrice ?? 0
            });
        }
    }

    private async Task SaveAllAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        // Failures pile up here per row, so one bad price does not stop the others; prices already
        // sent stay saved.
        var errors = new System.Text.StringBuilder();

        using var scope = _scopeFactory.CreateScope();
        var mediator    = scope.ServiceProvider.GetRequiredService<IMediator>();

        // Rows at 0 or below are not sent. Carried-forward values become current-cycle prices only
        // when they are saved here.
        foreach (var row in Rows.Where(r => r.SellPrice > 0))
        {
            try
            {
                await mediator.Send(new SetFuelPriceCommand(
                    row.FuelTypeId, _currentCycleId, row.SellPrice));
            }
            catch (Exception ex)
            {
                errors.AppendLine($"وقود {row.FuelTypeName}: {DescribeError(ex)}");
            }
        }

        // When any row fails, the rows are not reloaded, so the user's entries stay on screen
        // beside the combined message. When all succeed, the reload finds current prices, which
        // turns IsCarriedForward back to false.
        if (errors.Length > 0) ErrorMessage = errors.ToString();
        else
        {
            await LoadAsync();
            SuccessMessage = "تم حفظ الأسعار بنجاح ✓";
        }
    }
}

// ── Editable row helper ───────────────────────────────────────────────────────

public class FuelPriceRow : System.ComponentModel.INotifyPropertyChanged
{
    public Guid   FuelTypeId   { get; init; }
    public string FuelTypeName { get; init; } = "";
    /// <summary>
    /// Guid.Empty when the current cycle has no price for this fuel type, which includes every
    /// carried-forward row.
    /// </summary>
    public Guid   PriceId      { get; set; }

    private decimal _sellPrice;
    public decimal SellPrice
    {
        get => _sellPrice;
        // Raises PropertyChanged on every assignment, even when the value has not changed, so the
        // bound view picks up edits.
        set { _sellPrice = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SellPrice))); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
