/*
 * Drives the partners screen: a list of partners, the profit shares of the selected one, a name
 * and contact form, and a share form. Every action is sent through MediatR in its own DI scope.
 * Selecting a partner fills the form, switches it to edit mode and loads that partner's shares.
 * Saving or deleting a partner clears the selection and reloads the list. Adding or deleting a
 * share reloads the list, restores the selection, then reloads the shares. Failures appear in
 * ErrorMessage through DescribeError.
 */
using System.Collections.ObjectModel;
using System.Windows;
using FuelStation.Application.Features.Accounting.Partners;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Accounting;

/// <summary>
/// Partners and their profit shares: one form adds or edits the selected partner, and a second
/// adds a share (percent over a date range) to the selected partner.
/// </summary>
public class PartnersViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ObservableCollection<PartnerDto> Items { get; } = new();
    public ObservableCollection<PartnerShareDto> Shares { get; } = new();

    private PartnerDto? _selected;
    public PartnerDto? Selected
    {
        get => _selected;
        set
        {
            // Re-selecting the same partner returns here, so the form and shares are not reloaded;
            // on a change, the old shares are cleared before a null selection returns.
            if (!SetProperty(ref _selected, value)) return;
            Shares.Clear();
            if (value is null) return;
            NewName = value.Name;
            NewContact = value.Contact ?? "";
            IsEditing = true;
            // LoadSharesAsync reads Selected itself, so this call must come after SetProperty has
            // stored the new partner.
            LoadSharesCommand.Execute(null);
        }
    }

    private PartnerShareDto? _selectedShare;
    public PartnerShareDto? SelectedShare { get => _selectedShare; set => SetProperty(ref _selectedShare, value); }

    private string _newName = "";
    public string NewName { get => _newName; set => SetProperty(ref _newName, value); }

    private string _newContact = "";
    public string NewContact { get => _newContact; set => SetProperty(ref _newContact, value); }

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

    private decimal _sharePercent;
    public decimal SharePercent { get => _sharePercent; set => SetProperty(ref _sharePercent, value); }

    private DateOnly _shareFrom = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly ShareFrom { get => _shareFrom; set => SetProperty(ref _shareFrom, value); }

    private DateOnly? _shareTo;
    public DateOnly? ShareTo { get => _shareTo; set => SetProperty(ref _shareTo, value); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    private string _successMessage = "";
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand LoadSharesCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand AddShareCommand { get; }
    public AsyncRelayCommand DeleteShareCommand { get; }
    public RelayCommand NewItemCommand { get; }

    public PartnersViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        LoadSharesCommand = new AsyncRelayCommand(LoadSharesAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // The second argument gates each command: deleting a partner and adding a share need a
        // selected partner, and deleting a share needs a selected share.
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => Selected is not null);
        AddShareCommand = new AsyncRelayCommand(AddShareAsync, () => Selected is not null);
        DeleteShareCommand = new AsyncRelayCommand(DeleteShareAsync, () => SelectedShare is not null);
        NewItemCommand = new RelayCommand(() => { Cancel(); SuccessMessage = ""; });
    }

    /// <summary>
    /// Each request gets a fresh scope that is disposed once the send completes, so scoped services
    /// never outlive one action.
    /// </summary>
    private async Task<T> Send<T>(IRequest<T> request)
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    private async Task Send(IRequest request)
    {
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    private async Task LoadAsync()
    {
        var list = await Send(new GetPartnersQuery());
        Items.Clear();
        foreach (var p in list) Items.Add(p);
    }

    private async Task LoadSharesAsync()
    {
        if (Selected is null) return;
        var list = await Send(new GetPartnerSharesQuery(Selected.Id));
        Shares.Clear();
        foreach (var s in list) Shares.Add(s);
    }

    private async Task SaveAsync()
    {
        // Both messages are cleared first, so an old result never shows beside a new one.
        ErrorMessage = SuccessMessage = "";
        try
        {
            var name = NewName.Trim();
            // Edit mode with a selection updates that partner by id; otherwise a new partner is
            // added, e.g. after NewItemCommand cleared the selection.
            if (IsEditing && Selected is not null)
                await Send(new UpdatePartnerCommand(Selected.Id, name, NewContact.Trim()));
            else
                await Send(new AddPartnerCommand(name, NewContact.Trim()));
            // Cancel runs before the reload, so the form is empty and nothing is selected when the
            // refreshed list arrives; the success text uses the local name because Cancel clears
            // NewName.
            Cancel();
            await LoadAsync();
            SuccessMessage = $"✓  تم حفظ الشريك ({name}) بنجاح";
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteAsync()
    {
        if (Selected is null) return;
        ErrorMessage = SuccessMessage = "";
        if (MessageBox.Show($"حذف الشريك «{Selected.Name}»؟", "تأكيد الحذف",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await Send(new DeletePartnerCommand(Selected.Id));
            Cancel();
            await LoadAsync();
            SuccessMessage = "✓  تم حذف الشريك";
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task AddShareAsync()
    {
        if (Selected is null) return;
        ErrorMessage = SuccessMessage = "";
        try
        {
            // A null ShareTo sends an open-ended range; afterwards the percent and end date reset,
            // while ShareFrom keeps its value for the next entry.
            await Send(new SetPartnerShareCommand(Selected.Id, SharePercent, ShareFrom, ShareTo));
            SharePercent = 0;
            ShareTo = null;
            await ReloadKeepingSelection();
            await LoadSharesAsync();
            SuccessMessage = "✓  تم إضافة النسبة";
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteShareAsync()
    {
        if (SelectedShare is null) return;
        ErrorMessage = SuccessMessage = "";
        if (MessageBox.Show($"حذف النسبة {SelectedShare.Percent}% ؟", "تأكيد الحذف",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await Send(new DeletePartnerShareCommand(SelectedShare.Id));
            await ReloadKeepingSelection();
            await LoadSharesAsync();
            SuccessMessage = "✓  تم حذف النسبة";
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    /// <summary>
    /// Reloads the list so the current percent shows the change and keeps the partner selected;
    /// the list's reset clears Shares through the grid, so callers reload the shares after it.
    /// </summary>
    private async Task ReloadKeepingSelection()
    {
        var id = Selected?.Id;
        await LoadAsync();
        // The backing field is set directly, bypassing the setter, so the form is not refilled,
        // IsEditing stays as it is and no second share load starts; a partner missing from the new
        // list leaves the selection null.
        _selected = Items.FirstOrDefault(p => p.Id == id);
        OnPropertyChanged(nameof(Selected));
    }

    private void Cancel()
    {
        // This goes through the Selected setter, which also clears Shares.
        Selected = null;
        NewName = NewContact = "";
        IsEditing = false;
        ErrorMessage = "";
    }
}
