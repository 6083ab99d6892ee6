/*
 * Backs an editor for fuel types. LoadAsync fills Items through a GetFuelTypesQuery, while
 * SaveAsync and DeleteAsync send create, update or delete commands through MediatR, then reset the
 * form and reload. Picking a row through Selected copies its name into NewName and turns on edit
 * mode, which SaveAsync reads to choose update over create. Each operation resolves IMediator from
 * its own short-lived service scope. Failures are reported through ErrorMessage and completed
 * operations through SuccessMessage.
 */
using System.Collections.ObjectModel;
using System.Windows;
using FluentValidation;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Fuel;

public class FuelTypesViewModel : ViewModelBase
{
    /// <summary>
    /// Creates a new scope for each load, save or delete, so IMediator and any scoped services it
    /// pulls in last only for that one operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    private ObservableCollection<FuelTypeDto> _items = [];
    public ObservableCollection<FuelTypeDto> Items
    {
        get => _items;
        private set => SetProperty(ref _items, value);
    }

    private FuelTypeDto? _selected;
    public FuelTypeDto? Selected
    {
        get => _selected;
        // Only a change to a non-null item copies its name and turns on edit mode. Setting null
        // leaves NewName and IsEditing unchanged, so Cancel and NewItemCommand reset them
        // explicitly.
        set { if (SetProperty(ref _selected, value) && value is not null) { NewName = value.Name; IsEditing = true; } }
    }

    private string _newName = string.Empty;
    public string NewName { get => _newName; set => SetProperty(ref _newName, value); }

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    private string _successMessage = string.Empty;
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand NewItemCommand { get; }

    public FuelTypesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoadCommand   = new AsyncRelayCommand(LoadAsync);
        SaveCommand   = new AsyncRelayCommand(SaveAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        CancelCommand = new RelayCommand(Cancel);
        // Does the same reset as Cancel, but also clears SuccessMessage.
        NewItemCommand = new RelayCommand(() => { Selected = null; NewName = string.Empty; IsEditing = false; ErrorMessage = SuccessMessage = string.Empty; });
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var list = await mediator.Send(new GetFuelTypesQuery());
        // Replaces the whole collection instead of editing it in place, so the private setter
        // raises a single change notification for bindings.
        Items = new ObservableCollection<FuelTypeDto>(list);
    }

    private async Task SaveAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // Update is chosen only when a row is selected and edit mode is on. After
            // NewItemCommand both are cleared, so the trimmed name goes to CreateFuelTypeCommand
            // instead.
            bool isNew = !IsEditing || Selected is null;
            string name = NewName.Trim();

            if (!isNew)
                await mediator.Send(new UpdateFuelTypeCommand(Selected!.Id, name));
            else
                await mediator.Send(new CreateFuelTypeCommand(name));

            // Cancel runs before the reload and does not touch SuccessMessage, so the message set
            // afterwards stays visible.
            Cancel();
            await LoadAsync();
            SuccessMessage = isNew
                ? $"✓  تم إضافة نوع الوقود ({name}) بنجاح"
                : $"✓  تم تحديث نوع الوقود ({name}) بنجاح";
        }
        catch (ValidationException ex)
        {
            // Each validation failure message appears on its own line.
            ErrorMessage = string.Join("\n", ex.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteAsync()
    {
        if (Selected is null) return;
        ErrorMessage = SuccessMessage = string.Empty;
        var confirm = MessageBox.Show($"حذف «{Selected.Name}»؟", "تأكيد الحذف",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // The name is captured before Cancel sets Selected to null, so the success message can
            // still name the deleted item.
            var name = Selected.Name;
            await mediator.Send(new DeleteFuelTypeCommand(Selected.Id));
            Cancel();
            await LoadAsync();
            SuccessMessage = $"✓  تم حذف نوع الوقود ({name}) بنجاح";
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private void Cancel()
    {
        Selected = null;
        NewName = string.Empty;
        IsEditing = false;
        ErrorMessage = string.Empty;
    }
}
