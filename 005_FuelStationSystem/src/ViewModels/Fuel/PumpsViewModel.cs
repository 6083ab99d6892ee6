using System.Collections.ObjectModel;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.Pumps;
using FuelStation.Application.Features.Fuel.Tanks;
using FuelStationSystem.Services;
using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Fuel;

/// <summary>
/// Lists the pumps of the current station and edits one at a time; selecting a row switches the
/// form to edit mode, and Cancel returns it to create mode.
/// </summary>
public class PumpsViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationContext _stationContext;

    public ObservableCollection<PumpDto> Items { get; } = new();
    public ObservableCollection<TankDto> Tanks { get; } = new();

    private TankDto? _filterTank;
    /// <summary>True while LoadAsync refills Tanks, whose clearing empties the filter box.</summary>
    private bool _refillingTanks;
    /// <summary>
    /// Changing the filter reloads immediately, and a failed reload is shown in ErrorMessage. A
    /// reload may still be running when the next one starts; only the one for the current filter
    /// fills the list. A null filter passes a null tank id to the pumps query.
    /// </summary>
    public TankDto? FilterTank { get => _filterTank; set { if (SetProperty(ref _filterTank, value) && !_refillingTanks) ReloadForFilterAsync(); } }

    private async void ReloadForFilterAsync()
    {
        try { await LoadAsync(); }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private PumpDto? _selected;
    public PumpDto? Selected
    {
        get => _selected;
        set
        {
            // Setting Selected to null (as Cancel does, or a reload that empties the grid) leaves
            // the form fields alone here but ends edit mode, so Save can't create in place of an
            // update; Cancel clears the fields itself.
            if (SetProperty(ref _selected, value) && value is not null)
            {
                SelectedTankId = value.TankId;
                NewCode        = value.Code;
                IsEditing      = true;
            }
            if (value is null) IsEditing = false;
        }
    }

    // حقول التحرير
    private Guid _selectedTankId;
    public Guid SelectedTankId { get => _selectedTankId; set => SetProperty(ref _selectedTankId, value); }
    private string _newCode = string.Empty;
    public string NewCode { get => _newCode; set => SetProperty(ref _newCode, value); }

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    private string _successMessage = string.Empty;
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    public AsyncRelayCommand LoadCommand   { get; }
    public AsyncRelayCommand SaveCommand   { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand      CancelCommand { get; }
    public RelayCommand      NewItemCommand { get; }

    public PumpsViewModel(IServiceScopeFactory scopeFactory, IStationContext stationContext)
    {
        _scopeFactory   = scopeFactory;
        _stationContext = stationContext;

        LoadCommand    = new AsyncRelayCommand(LoadAsync);
        SaveCommand    = new AsyncRelayCommand(SaveAsync);
        DeleteCommand  = new AsyncRelayCommand(DeleteAsync);
        CancelCommand  = new RelayCommand(Cancel);
        // New item and cancel share the same reset, so starting a new pump simply clears the
        // selection and fields.
        NewItemCommand = new RelayCommand(Cancel);
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        // Tanks are reloaded before pumps so the tank pick list reflects the station even when the
        // pump query fails.
        var tanks = await mediator.Send(new GetTanksQuery(_stationContext.StationId));
        // Refilling would clear the filter box and start another reload, so the tank chosen now
        // is put back without one; a tank that is gone leaves no filter.
        var keepId = _filterTank?.Id;
        _refillingTanks = true;
        Tanks.Clear();
        foreach (var t in tanks) Tanks.Add(t);
        _filterTank = Tanks.FirstOrDefault(t => t.Id == keepId);
        _refillingTanks = false;
        OnPropertyChanged(nameof(FilterTank));

        var filterId = _filterTank?.Id;
        var pumps = await mediator.Send(new GetPumpsQuery(filterId));
        // A later filter change started its own reload; this older result is dropped.
        if (filterId != _filterTank?.Id) return;
        Items.Clear();
        foreach (var p in pumps) Items.Add(p);
    }

    private async Task SaveAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // Update is chosen only when both IsEditing and a selection exist; the tank is not
            // sent on update, so changing SelectedTankId while editing has no effect.
            if (IsEditing && Selected is not null)
                await mediator.Send(new UpdatePumpCommand(Selected.Id, NewCode));
            else
                await mediator.Send(new CreatePumpCommand(SelectedTankId, NewCode));

            // Reset before reloading so the cleared selection does not point at a row object that
            // the reload replaces.
            Cancel();
            await LoadAsync();
        }
        catch (ValidationException vex)
        {
            // Validation failures are shown one per line; any other exception goes through
            // DescribeError.
            ErrorMessage = string.Join("\n", vex.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task DeleteAsync()
    {
        if (Selected is null) return;
        ErrorMessage = SuccessMessage = string.Empty;

        var confirm = MessageBox.Show(
            $"حذف المضخّة «{Selected.Code}»؟",
            "تأكيد الحذف",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // حفظ الاسم قبل الحذف لأن Cancel() يُصفّر Selected
        var targetCode = Selected.Code;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new DeletePumpCommand(Selected.Id));
            Cancel();
            await LoadAsync();
            // Set after LoadAsync so the message is not cleared by the reset; Cancel clears
            // ErrorMessage but not SuccessMessage.
            SuccessMessage = $"✓  تم حذف المضخة ({targetCode}) بنجاح";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private void Cancel()
    {
        Selected       = null;
        NewCode        = string.Empty;
        SelectedTankId = Guid.Empty;
        IsEditing      = false;
        ErrorMessage   = string.Empty;
    }

}
