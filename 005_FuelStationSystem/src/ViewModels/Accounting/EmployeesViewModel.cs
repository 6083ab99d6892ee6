/*
 * A screen model for employee records with a single form used both to add and to edit. Picking a
 * row copies its values into the form and switches it to edit mode. SaveAsync then sends an update
 * or an add command, resets the form and reloads the list. NewItemCommand clears the form back to
 * add mode.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FuelStation.Application.Features.Accounting.Employees;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Accounting;

public class EmployeesViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ObservableCollection<EmployeeDto> Items { get; } = new();

    private EmployeeDto? _selected;
    public EmployeeDto? Selected
    {
        get => _selected;
        set
        {
            SetProperty(ref _selected, value);
            // A null selection leaves the form fields as they are, so callers that deselect clear
            // the form themselves.
            if (value is not null)
            {
                NewName       = value.Name;
                NewPosition   = value.Position;
                NewSalary     = value.Salary;
                // HireDate is not copied from the selected employee, because updates never send
                // it.
                IsEditing     = true;
            }
        }
    }

    private string _newName = "";
    public string NewName { get => _newName; set => SetProperty(ref _newName, value); }

    private string _newPosition = "";
    public string NewPosition { get => _newPosition; set => SetProperty(ref _newPosition, value); }

    private decimal _newSalary;
    public decimal NewSalary { get => _newSalary; set => SetProperty(ref _newSalary, value); }

    private DateOnly _hireDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly HireDate { get => _hireDate; set => SetProperty(ref _hireDate, value); }

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand NewItemCommand { get; }

    public EmployeesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoadCommand    = new AsyncRelayCommand(LoadAsync);
        SaveCommand    = new AsyncRelayCommand(SaveAsync);
        NewItemCommand = new RelayCommand(() =>
        {
            // Selected is set to null first, and because the setter ignores null, the fields are
            // cleared explicitly on the lines below.
            Selected    = null;
            NewName     = NewPosition = "";
            NewSalary   = 0;
            IsEditing   = false;
        });
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        // The query carries no station id, so the list does not depend on the current station.
        var data = await mediator.Send(new GetEmployeesQuery());
        Items.Clear();
        foreach (var e in data) Items.Add(e);
    }

    private async Task SaveAsync()
    {
        ErrorMessage = "";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // Both conditions must hold. If IsEditing is true but Selected is null, the form is
            // saved as a new employee.
            if (IsEditing && Selected is not null)
            {
                // Name and position are trimmed before sending, so "  Ali " is stored as "Ali".
                // Hire date is left out of updates.
                await mediator.Send(new UpdateEmployeeCommand(Selected.Id, NewName.Trim(), NewPosition.Trim(), NewSalary));
            }
            else
            {
                await mediator.Send(new AddEmployeeCommand(NewName.Trim(), NewPosition.Trim(), NewSalary, HireDate));
            }

            // The form is reset only after the command succeeds, so after a failure the user's
            // input stays for correction.
            NewName = NewPosition = "";
            NewSalary = 0;
            IsEditing = false;
            // IsEditing is cleared before Selected is set to null, and the null selection does not
            // re-enter edit mode.
            Selected = null;
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException ex) { ErrorMessage = string.Join(" | ", ex.Errors.Select(e => e.ErrorMessage)); }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }
}
