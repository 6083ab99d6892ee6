/*
 * Builds the dashboard for the current station: the open accounting cycle's start date and age,
 * plus one tank card per fuel type. LoadAsync gets the cycle id and the station id, then opens a
 * fresh DI scope for the mediator and database context. It fills the cycle labels, then rebuilds
 * TankCards from per-fuel-type capacity, purchase, distribution and free-liter totals.
 * OpenStationStatus shows a modal status window for the same station.
 */
using System.Collections.ObjectModel;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStationSystem.Common;
using FuelStationSystem.ViewModels.Station;
using FuelStationSystem.Views.Station;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Dashboard;

/// <summary>لوحة التحكم: بيانات الدورة الحالية وبطاقات الخزانات؛ بيئة العمل من IStationContext.</summary>
public class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Used to create a new scope on each load or window open, so each database context lives only
    /// for that operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICurrentCycleService _cycleService;
    private readonly IStationContext      _stationCtx;

    /// <summary>
    /// The dash placeholders stay visible until a load finds a cycle.
    /// </summary>
    private string _cycleStartDate = "—";
    private string _cycleDaysOpen  = "—";
    private string _cycleLabel     = "";

    public string CycleStartDate
    {
        get => _cycleStartDate;
        set => SetProperty(ref _cycleStartDate, value, nameof(CycleStartDate));
    }

    public string CycleDaysOpen
    {
        get => _cycleDaysOpen;
        set => SetProperty(ref _cycleDaysOpen, value, nameof(CycleDaysOpen));
    }

    public string CycleLabel
    {
        get => _cycleLabel;
        set => SetProperty(ref _cycleLabel, value, nameof(CycleLabel));
    }

    public ObservableCollection<TankCardRow> TankCards { get; } = new();
    public AsyncRelayCommand LoadCommand              { get; }
    public RelayCommand      OpenStationStatusCommand { get; }

    public DashboardViewModel(
        IServiceScopeFactory scopeFactory,
        ICurrentCycleService cycleService,
        IStationContext      stationCtx)
    {
        _scopeFactory = scopeFactory;
        _cycleService = cycleService;
        _stationCtx  = stationCtx;

        // Both commands pass null as their second argument.
        LoadCommand              = new AsyncRelayCommand(LoadAsync, null);
        OpenStationStatusCommand = new RelayCommand(OpenStationStatus, null);
    }

    private void OpenStationStatus()
    {
        // The station id is read when the window opens, so it follows any change in the station
        // context.
        var vm = new StationStatusViewModel(_scopeFactory, _stationCtx.StationId);
        var window = new StationStatusWindow { DataContext = vm,
            Owner = System.Windows.Application.Current?.MainWindow };
        // ShowDialog blocks until the status window closes.
        window.ShowDialog();
    }

    private async Task LoadAsync()
    {
        var cycleId   = await _cycleService.GetCurrentCycleIdAsync();
        var stationId = _stationCtx.StationId;

        using var scope = _scopeFactory.CreateScope();
        var sp    = scope.ServiceProvider;
        var med   = sp.GetRequiredService<IMediator>();
        var db    = sp.GetRequiredService<IAppDbContext>();

        // بيانات الدورة
        var cycle = await db.AccountingCycles.FirstOrDefaultAsync(c => c.Id == cycleId);
        // If no cycle matches, the three labels keep their previous values.
        if (cycle is not null)
        {
            CycleStartDate = cycle.StartDate.ToString("yyyy/MM/dd");
            // The start date is converted to midnight and subtracted from today, so a cycle that
            // started three days ago shows "3 يوم".
            CycleDaysOpen  = $"{(DateTime.Today - cycle.StartDate.ToDateTime(TimeOnly.MinValue)).Days} يوم";
            CycleLabel     = $"الدورة الحالية — منذ {CycleStartDate}";
        }

        // بطاقات الخزانات
        var fuelTypes = await med.Send(new GetFuelTypesQuery());
        // Cleared before refilling so repeated loads don't duplicate cards.
        TankCards.Clear();

        foreach (var ft in fuelTypes)
        {
            var tank = await db.Tanks.FirstOrDefaultAsync(
                t => t.StationId == stationId && t.FuelTypeId == ft.Id);

            // A fuel type with no tank at this station gets capacity 0.
            var capacity = tank?.Capacity ?? 0;

            // These sums are filtered by station and fuel type only, not by cycle. The cast to
            // decimal? makes an empty sum come back as null, which becomes 0.
            var purchased = await db.FuelPurchases
                .Where(p => p.Tank.StationId == stationId
                         && p.FuelTypeId == ft.Id)
                .SumAsync(p => (decimal?)p.ReceivedQty) ?? 0;

            // إجمالي التوزيع الفعلي — القراءات ذات الإغلاق الموجب فقط
            var distributed = await db.PumpReadings
                .Where(r => r.Pump.Tank.StationId   == stationId
                         && r.Pump.Tank.FuelTypeId  == ft.Id
                         && r.Closing > 0)
                .SumAsync(r => (decimal?)(r.Closing - r.Opening)) ?? 0;

            // إجمالي اللترات المجانية
            var free = await db.FreeLiters
                .Where(f => f.Cycle.StationId == stationId && f.FuelTypeId == ft.Id)
                .SumAsync(f => (decimal?)f.Liters) ?? 0;

            // Distribution counts only readings with a positive closing value, each adding Closing
            // minus Opening. For example, opening 1000 and closing 1250 adds 250.
            TankCards.Add(new TankCardRow
            {
                FuelTypeName     = ft.Name,
                Capacity         = capacity,
                TotalPurchased   = purchased,
                TotalDistributed = distributed,
                TotalFree        = free,
            });
        }
    }
}
