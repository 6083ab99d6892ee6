/*
 * A screen model for station accounting cycles that lists the current station's cycles, tracks the
 * single open one, and lets the user open a new cycle, move the open cycle's start date, or ask
 * for a selected open cycle to be closed. Each operation builds its own DI scope, resolves a
 * mediator from it and sends one query or command, then reloads through LoadAsync so Items,
 * OpenCycle and EditStartDate are refreshed together. Closing is not done here: GoCloseCommand
 * raises CloseRequested and a subscriber does the work.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Accounting;

public class CyclesViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationContext _stationCtx;

    public ObservableCollection<CycleDto> Items { get; } = new();

    private CycleDto? _selected;
    public CycleDto? Selected
    {
        get => _selected;
        // CanClose is computed from Selected, so its change is raised by hand here, and
        // GoCloseCommand uses CanClose as its can-execute test.
        set { SetProperty(ref _selected, value); OnPropertyChanged(nameof(CanClose)); }
    }

    private CycleType _newType = CycleType.Daily;
    public CycleType NewType { get => _newType; set => SetProperty(ref _newType, value); }

    public bool CanClose => Selected?.Status == CycleStatus.Open;

    private CycleDto? _openCycle;
    public CycleDto? OpenCycle
    {
        get => _openCycle;
        // HasOpenCycle reads the backing field, so it is re-announced each time OpenCycle is
        // assigned.
        private set { SetProperty(ref _openCycle, value); OnPropertyChanged(nameof(HasOpenCycle)); }
    }

    public bool HasOpenCycle => _openCycle is not null;

    public event Action<CycleDto?>? CloseRequested;

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand OpenNewCommand { get; }
    public RelayCommand GoCloseCommand { get; }

    private DateOnly _editStartDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly EditStartDate { get => _editStartDate; set => SetProperty(ref _editStartDate, value); }

    public AsyncRelayCommand UpdateStartDateCommand { get; }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    private string _successMessage = "";
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    public CyclesViewModel(IServiceScopeFactory scopeFactory, IStationContext stationCtx)
    {
        _scopeFactory = scopeFactory;
        _stationCtx   = stationCtx;
        LoadCommand        = new AsyncRelayCommand(LoadAsync);
        OpenNewCommand     = new AsyncRelayCommand(OpenNewAsync);
        UpdateStartDateCommand = new AsyncRelayCommand(UpdateStartDateAsync);
        GoCloseCommand     = new RelayCommand(() =>
        {
            // Hands over the current selection, which is checked only through CanClose; the
            // subscriber decides what closing means.
            CloseRequested?.Invoke(Selected);
        }, () => CanClose);
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var data = await mediator.Send(new GetCyclesQuery(_stationCtx.StationId));
        Items.Clear();
        foreach (var c in data) Items.Add(c);
        // The first cycle in Open status becomes OpenCycle, or null when none is open.
        // EditStartDate is synced only when one exists, so otherwise it keeps its earlier value.
        OpenCycle = Items.FirstOrDefault(c => c.Status == CycleStatus.Open);
        if (OpenCycle != null) EditStartDate = OpenCycle.StartDate;
    }

    private async Task UpdateStartDateAsync()
    {
        // Both messages are cleared first so that an old success line never sits beside a new
        // error.
        ErrorMessage = SuccessMessage = "";
        // With no open cycle, nothing is sent and no message is shown.
        if (OpenCycle is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new UpdateCycleStartDateCommand(OpenCycle.Id, EditStartDate));
            SuccessMessage = "تم تحديث تاريخ بداية الدورة بنجاح ✓";
            // Reloading after the update pulls the saved start date back into EditStartDate.
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException ex) { ErrorMessage = string.Join(" | ", ex.Errors.Select(e => e.ErrorMessage)); }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task OpenNewAsync()
    {
        // Only the error is cleared here, so a success line left from a date update stays on
        // screen.
        ErrorMessage = "";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // A new cycle always starts on today's local date, with the type chosen in NewType.
            await mediator.Send(new OpenNewCycleCommand(_stationCtx.StationId, NewType, DateOnly.FromDateTime(DateTime.Today)));
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException ex) { ErrorMessage = string.Join(" | ", ex.Errors.Select(e => e.ErrorMessage)); }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }
}
