/*
 * Maintains the current station's tanks through a form that either creates a tank or changes the
 * capacity of the selected one. Loading fetches the station's tanks and all fuel types together.
 * Selecting a row copies its values into the form and turns on edit mode, which makes Save update
 * that tank instead of creating one. After a successful save or delete, Cancel resets the form and
 * the lists reload. Each operation resolves the mediator from a fresh DI scope, and errors are
 * shown in ErrorMessage.
 */
using System.Collections.ObjectModel;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.Tanks;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStationSystem.Services;
using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Fuel;

public class TanksViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationContext _stationContext;

    public ObservableCollection<TankDto>     Items     { get; } = new();
    public ObservableCollection<FuelTypeDto> FuelTypes { get; } = new();

    private TankDto? _selected;
    public TankDto? Selected
    {
        get => _selected;
        set
        {
            // Only a non-null selection fills the form and starts editing. Setting null here
            // leaves IsEditing as it was, so Cancel turns it off itself.
            if (SetProperty(ref _selected, value) && value is not null)
            {
                SelectedFuelTypeId = value.FuelTypeId;
                NewCapacity        = value.Capacity;
                IsEditing          = true;
            }
        }
    }

    /// <summary>
    /// This is read only when creating. An update sends just the tank id and the new capacity, so a
    /// changed fuel type is not saved.
    /// </summary>
    private Guid _selectedFuelTypeId;
    public Guid SelectedFuelTypeId { get => _selectedFuelTypeId; set => SetProperty(ref _selectedFuelTypeId, value); }
    private decimal _newCapacity;
    public decimal NewCapacity { get => _newCapacity; set => SetProperty(ref _newCapacity, value); }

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

    public TanksViewModel(IServiceScopeFactory scopeFactory, IStationContext stationContext)
    {
        _scopeFactory   = scopeFactory;
        _stationContext = stationContext;

        LoadCommand    = new AsyncRelayCommand(LoadAsync);
        SaveCommand    = new AsyncRelayCommand(SaveAsync);
        DeleteCommand  = new AsyncRelayCommand(DeleteAsync);
        CancelCommand  = new RelayCommand(Cancel);
        // Starting a new item is the same as cancelling. The form clears and edit mode ends, so
        // the next Save creates a tank.
        NewItemCommand = new RelayCommand(() => Cancel());
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        // Tanks are limited to the current station, while the fuel-types query takes no filter.
        var tanks     = await mediator.Send(new GetTanksQuery(_stationContext.StationId));
        var fuelTypes = await mediator.Send(new GetFuelTypesQuery());
        // Both lists are replaced only after both queries succeed, so a failure in either leaves
        // both lists unchanged.
        Items.Clear();     foreach (var i in tanks)     Items.Add(i);
        FuelTypes.Clear(); foreach (var f in fuelTypes) FuelTypes.Add(f);
    }

    private async Task SaveAsync()
    {
        ErrorMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // Both checks are needed to update. Otherwise Save creates a tank for the current
            // station with the chosen fuel type.
            if (IsEditing && Selected is not null)
                await mediator.Send(new UpdateTankCommand(Selected.Id, NewCapacity));
            else
                await mediator.Send(new CreateTankCommand(_stationContext.StationId, SelectedFuelTypeId, NewCapacity));

            // Cancel runs before the reload and also clears ErrorMessage, so a successful save
            // leaves an empty form and no error.
            Cancel();
            await LoadAsync();
        }
        catch (ValidationException vex)
        {
            // Each validation failure appears on its own line.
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
        // Unlike delete in PumpsViewModel, this asks for no confirmation before sending the
        // command.
        ErrorMessage = SuccessMessage = string.Empty;

        // حفظ الاسم قبل الحذف — DeleteAsync يستدعي Cancel() الذي يُصفّر Selected
        var targetName = Selected.FuelTypeName;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // The id is read here, before Cancel sets Selected to null.
            await mediator.Send(new DeleteTankCommand(Selected.Id));
            Cancel();
            await LoadAsync();
            // The success text is set after the reload. If the reload throws, the catch shows the
            // error instead, even though the delete was already sent.
            SuccessMessage = $"✓  تم حذف خزان ({targetName}) بنجاح";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    /// <summary>
    /// Cancel clears the selection and the form fields, ends edit mode and clears the error.
    /// SuccessMessage is left alone, so a delete's success text survives its own Cancel call.
    /// </summary>
    private void Cancel()
    {
        Selected           = null;
        NewCapacity        = 0;
        SelectedFuelTypeId = Guid.Empty;
        IsEditing          = false;
        ErrorMessage       = string.Empty;
    }
}
