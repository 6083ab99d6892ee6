/*
 * A screen model for viewing how a closed cycle's profit was split among partners. LoadCommand
 * fills Cycles with the station's closed cycles only. Choosing a cycle then loads its profit
 * summary and the partner shares through a scoped mediator.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Accounting.Partners;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Accounting;

public class DistributionViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationContext _stationCtx;

    public ObservableCollection<CycleDto> Cycles { get; } = new();
    public ObservableCollection<PartnerDistributionDto> Distributions { get; } = new();

    private CycleDto? _selectedCycle;
    public CycleDto? SelectedCycle
    {
        get => _selectedCycle;
        // Only a non-null selection starts a load, so clearing the selection leaves the last
        // Profit and Distributions on screen.
        set { SetProperty(ref _selectedCycle, value); if (value != null) LoadDistributionsCommand.Execute(null); }
    }

    private CycleProfitDto? _profit;
    public CycleProfitDto? Profit { get => _profit; private set => SetProperty(ref _profit, value); }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand LoadDistributionsCommand { get; }

    public DistributionViewModel(IServiceScopeFactory scopeFactory, IStationContext stationCtx)
    {
        _scopeFactory = scopeFactory;
        _stationCtx   = stationCtx;
        LoadCommand                = new AsyncRelayCommand(LoadCyclesAsync);
        LoadDistributionsCommand   = new AsyncRelayCommand(LoadDistributionsAsync);
    }

    private async Task LoadCyclesAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var data = await mediator.Send(new GetCyclesQuery(_stationCtx.StationId));
        Cycles.Clear();
        // Cycles in any status other than Closed are filtered out, so open cycles never appear in
        // the list.
        foreach (var c in data.Where(c => c.Status == FuelStation.Domain.Enums.CycleStatus.Closed)) Cycles.Add(c);
    }

    private async Task LoadDistributionsAsync()
    {
        // This guards direct runs of the command, since the setter already skips null.
        if (SelectedCycle is null) return;
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        // Profit and shares are requested one after the other over the same scoped mediator, both
        // for the cycle chosen when the load began, and the shares are swapped in only after both
        // requests have returned.
        var cycleId = SelectedCycle.Id;
        // Profit is shown as soon as it returns, before the partner shares have been fetched.
        Profit = await mediator.Send(new GetCycleProfitQuery(cycleId));
        var data = await mediator.Send(new GetPartnerDistributionsQuery(cycleId));
        Distributions.Clear();
        foreach (var d in data) Distributions.Add(d);
    }
}
