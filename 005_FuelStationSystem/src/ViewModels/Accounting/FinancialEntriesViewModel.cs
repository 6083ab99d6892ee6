/*
 * Backs a WPF screen that lists and edits the financial entries of a station's open accounting
 * cycle: additional incomes, expenses, salary payments, employee advances and partner
 * transactions, along with the lookup lists of expense categories, employees and partners.
 * LoadAsync finds the station's open cycle through MediatR queries, fills the observable
 * collections and clears every edit selection. Each add, update, delete or settle command sends
 * one MediatR command in its own DI scope, sets a success or error message and, on success, calls
 * LoadAsync, so the screen is rebuilt from the queries instead of being patched locally. Selecting
 * a row copies its values into a separate set of Edit fields, which the update commands send.
 * Totals and the partner filter are derived from the collections and re-announced through
 * NotifySummaryTotals.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Accounting.Employees;
using FuelStation.Application.Features.Accounting.Financials;
using FuelStation.Application.Features.Accounting.Partners;
using FuelStation.Domain.Enums;
using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Accounting;

/// <summary>
/// Every entity type uses the same layout: Add fields for a new entry, a Selected property that
/// feeds a separate set of Edit fields, and Add, Update and Delete commands. Advances also have a
/// Settle command.
/// </summary>
public class FinancialEntriesViewModel : ViewModelBase
{
    /// <summary>
    /// Opens a fresh DI scope for each load and each command. The IMediator is resolved from that
    /// scope, and the scope is disposed when the using block ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Only StationId is read, to choose the station whose cycles LoadAsync queries.
    /// </summary>
    private readonly IStationContext _stationCtx;

    // Active cycle for the current station — refreshed on every load
    private Guid _cycleId;
    /// <summary>
    /// Guid.Empty means LoadAsync found no open cycle. The add commands for cycle-bound entries
    /// refuse to run in that state.
    /// </summary>
    public Guid CycleId { get => _cycleId; private set => SetProperty(ref _cycleId, value); }

    // Human-readable cycle label shown in the header
    private string _cycleLabel = "";
    public string CycleLabel { get => _cycleLabel; set => SetProperty(ref _cycleLabel, value); }

    // ===== Collections ==================================================
    public ObservableCollection<AdditionalIncomeDto> Incomes { get; } = new();
    public ObservableCollection<ExpenseDto> Expenses { get; } = new();
    public ObservableCollection<SalaryPaymentDto> Salaries { get; } = new();
    public ObservableCollection<EmployeeAdvanceDto> Advances { get; } = new();
    public ObservableCollection<ExpenseCategoryDto> Categories { get; } = new();
    public ObservableCollection<EmployeeDto> Employees { get; } = new();
    public ObservableCollection<PartnerTransactionDto> PartnerTxs { get; } = new();
    public ObservableCollection<PartnerDto> Partners { get; } = new();
    /// <summary>
    /// Subset of PartnerTxs for the partner in PtPartnerId, or every transaction when that id is
    /// Guid.Empty. Only RefreshFilteredPartnerTxs changes its contents.
    /// </summary>
    public ObservableCollection<PartnerTransactionDto> FilteredPartnerTxs { get; } = new();

    // ===== Messages =====================================================
    private string _successMessage = "";
    /// <summary>
    /// Every command empties both messages before it runs, so a message never carries over from an
    /// earlier command.
    /// </summary>
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    // ===== Income Add fields ============================================
    private string _incSource = "";
    public string IncSource { get => _incSource; set => SetProperty(ref _incSource, value); }

    private decimal _incAmount;
    public decimal IncAmount { get => _incAmount; set => SetProperty(ref _incAmount, value); }

    /// <summary>
    /// Add dates start at today's local date when the view model is created and go back to today
    /// after each successful add.
    /// </summary>
    private DateOnly _incDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly IncDate { get => _incDate; set => SetProperty(ref _incDate, value); }

    // ===== Income Edit fields ===========================================
    private AdditionalIncomeDto? _selectedIncome;
    public AdditionalIncomeDto? SelectedIncome
    {
        get => _selectedIncome;
        set
        {
            // The copy is gated by SetProperty reporting a change and by a non-null row. Setting
            // the same row again therefore keeps any unsaved text in the Edit fields, and clearing
            // the selection leaves the last values in them.
            if (SetProperty(ref _selectedIncome, value) && value is not null)
            {
                EditIncSource = value.Source;
                EditIncAmount = value.Amount;
                EditIncDate = value.Date;
            }
            // Raised on every set, because IsIncEditing is computed from the field and has no
            // setter of its own to notify.
            OnPropertyChanged(nameof(IsIncEditing));
        }
    }
    /// <summary>
    /// True while a row is selected. The update and delete commands for incomes return without
    /// doing anything when it is false.
    /// </summary>
    public bool IsIncEditing => _selectedIncome is not null;

    private string _editIncSource = "";
    public string EditIncSource { get => _editIncSource; set => SetProperty(ref _editIncSource, value); }

    private decimal _editIncAmount;
    public decimal EditIncAmount { get => _editIncAmount; set => SetProperty(ref _editIncAmount, value); }

    private DateOnly _editIncDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly EditIncDate { get => _editIncDate; set => SetProperty(ref _editIncDate, value); }

    // ===== Expense Add fields ===========================================
    private Guid _expCategoryId;
    /// <summary>
    /// Not reset after a successful add, so consecutive expenses keep the last chosen category.
    /// </summary>
    public Guid ExpCategoryId { get => _expCategoryId; set => SetProperty(ref _expCategoryId, value); }

    private decimal _expAmount;
    public decimal ExpAmount { get => _expAmount; set => SetProperty(ref _expAmount, value); }

    private DateOnly _expDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly ExpDate { get => _expDate; set => SetProperty(ref _expDate, value); }

    private string? _expNotes;
    public string? ExpNotes { get => _expNotes; set => SetProperty(ref _expNotes, value); }

    // ===== Expense Edit fields ==========================================
    private ExpenseDto? _selectedExpense;
    public ExpenseDto? SelectedExpense
    {
        get => _selectedExpense;
        set
        {
            // Same pattern as SelectedIncome, and the notes are copied too, even when they are
            // null.
            if (SetProperty(ref _selectedExpense, value) && value is not null)
            {
                EditExpCategoryId = value.CategoryId;
                EditExpAmount = value.Amount;
                EditExpDate = value.Date;
                EditExpNotes = value.Notes;
            }
            OnPropertyChanged(nameof(IsExpEditing));
        }
    }
    public bool IsExpEditing => _selectedExpense is not null;

    private Guid _editExpCategoryId;
    public Guid EditExpCategoryId { get => _editExpCategoryId; set => SetProperty(ref _editExpCategoryId, value); }

    private decimal _editExpAmount;
    public decimal EditExpAmount { get => _editExpAmount; set => SetProperty(ref _editExpAmount, value); }

    private DateOnly _editExpDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly EditExpDate { get => _editExpDate; set => SetProperty(ref _editExpDate, value); }

    private string? _editExpNotes;
    public string? EditExpNotes { get => _editExpNotes; set => SetProperty(ref _editExpNotes, value); }

    // ===== Salary Add fields ============================================
    private Guid _salEmployeeId;
    /// <summary>
    /// Stays selected after a successful add; only the amount and date are reset.
    /// </summary>
    public Guid SalEmployeeId { get => _salEmployeeId; set => SetProperty(ref _salEmployeeId, value); }

    private decimal _salAmount;
    public decimal SalAmount { get => _salAmount; set => SetProperty(ref _salAmount, value); }

    private DateOnly _salDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly SalDate { get => _salDate; set => SetProperty(ref _salDate, value); }

    // ===== Salary Edit fields ===========================================
    private SalaryPaymentDto? _selectedSalary;
    public SalaryPaymentDto? SelectedSalary
    {
        get => _selectedSalary;
        set
        {
            // Same copy-on-change pattern, taking the employee id so an update can move the
            // payment to another employee.
            if (SetProperty(ref _selectedSalary, value) && value is not null)
            {
                EditSalEmployeeId = value.EmployeeId;
                EditSalAmount = value.Amount;
                EditSalDate = value.Date;
            }
            OnPropertyChanged(nameof(IsSalEditing));
        }
    }
    public bool IsSalEditing => _selectedSalary is not null;

    private Guid _editSalEmployeeId;
    public Guid EditSalEmployeeId { get => _editSalEmployeeId; set => SetProperty(ref _editSalEmployeeId, value); }

    private decimal _editSalAmount;
    public decimal EditSalAmount { get => _editSalAmount; set => SetProperty(ref _editSalAmount, value); }

    private DateOnly _editSalDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly EditSalDate { get => _editSalDate; set => SetProperty(ref _editSalDate, value); }

    // ===== Advance Add fields ===========================================
    private Guid _advEmployeeId;
    /// <summary>
    /// Like the salary employee, this id is kept after an add.
    /// </summary>
    public Guid AdvEmployeeId { get => _advEmployeeId; set => SetProperty(ref _advEmployeeId, value); }

    private decimal _advAmount;
    public decimal AdvAmount { get => _advAmount; set => SetProperty(ref _advAmount, value); }

    private DateOnly _advDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly AdvDate { get => _advDate; set => SetProperty(ref _advDate, value); }

    // ===== Advance Edit fields ==========================================
    private EmployeeAdvanceDto? _selectedAdvance;
    public EmployeeAdvanceDto? SelectedAdvance
    {
        get => _selectedAdvance;
        set
        {
            // Same copy-on-change pattern as the other selections.
            if (SetProperty(ref _selectedAdvance, value) && value is not null)
            {
                EditAdvEmployeeId = value.EmployeeId;
                EditAdvAmount = value.Amount;
                EditAdvDate = value.Date;
            }
            OnPropertyChanged(nameof(IsAdvEditing));
        }
    }
    public bool IsAdvEditing => _selectedAdvance is not null;

    private Guid _editAdvEmployeeId;
    public Guid EditAdvEmployeeId { get => _editAdvEmployeeId; set => SetProperty(ref _editAdvEmployeeId, value); }

    private decimal _editAdvAmount;
    public decimal EditAdvAmount { get => _editAdvAmount; set => SetProperty(ref _editAdvAmount, value); }

    private DateOnly _editAdvDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly EditAdvDate { get => _editAdvDate; set => SetProperty(ref _editAdvDate, value); }

    // ===== PartnerTx Add fields =========================================
    private Guid _ptPartnerId;
    public Guid PtPartnerId
    {
        get => _ptPartnerId;
        set
        {
            // When the chosen partner changes, the filtered list is rebuilt and the dependent name
            // and total are re-announced. Setting the same id again does nothing. The id also
            // supplies the partner for AddPtAsync and is not reset after an add.
            if (SetProperty(ref _ptPartnerId, value))
            {
                RefreshFilteredPartnerTxs();
                OnPropertyChanged(nameof(SelectedPartnerSummaryName));
                OnPropertyChanged(nameof(SelectedPartnerTransactionsTotal));
            }
        }
    }

    /// <summary>
    /// New transactions default to Withdrawal. SelectedPartnerTransactionsTotal subtracts only
    /// Refund entries and adds every other type.
    /// </summary>
    private PartnerTransactionType _ptType = PartnerTransactionType.Withdrawal;
    public PartnerTransactionType PtType { get => _ptType; set => SetProperty(ref _ptType, value); }

    private decimal _ptAmount;
    public decimal PtAmount { get => _ptAmount; set => SetProperty(ref _ptAmount, value); }

    private DateOnly _ptDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly PtDate { get => _ptDate; set => SetProperty(ref _ptDate, value); }

    private string? _ptNotes;
    public string? PtNotes { get => _ptNotes; set => SetProperty(ref _ptNotes, value); }

    // ===== PartnerTx Edit fields ========================================
    private PartnerTransactionDto? _selectedPt;
    public PartnerTransactionDto? SelectedPt
    {
        get => _selectedPt;
        set
        {
            // Partner and type are copied along with amount, date and notes, so an update can move
            // a transaction to another partner or type.
            if (SetProperty(ref _selectedPt, value) && value is not null)
            {
                EditPtPartnerId = value.PartnerId;
                EditPtType = value.Type;
                EditPtAmount = value.Amount;
                EditPtDate = value.Date;
                EditPtNotes = value.Notes;
            }
            OnPropertyChanged(nameof(IsPtEditing));
        }
    }
    public bool IsPtEditing => _selectedPt is not null;

    private Guid _editPtPartnerId;
    public Guid EditPtPartnerId { get => _editPtPartnerId; set => SetProperty(ref _editPtPartnerId, value); }

    private PartnerTransactionType _editPtType = PartnerTransactionType.Withdrawal;
    public PartnerTransactionType EditPtType { get => _editPtType; set => SetProperty(ref _editPtType, value); }

    private decimal _editPtAmount;
    public decimal EditPtAmount { get => _editPtAmount; set => SetProperty(ref _editPtAmount, value); }

    private DateOnly _editPtDate = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly EditPtDate { get => _editPtDate; set => SetProperty(ref _editPtDate, value); }

    private string? _editPtNotes;
    public string? EditPtNotes { get => _editPtNotes; set => SetProperty(ref _editPtNotes, value); }

    // ===== Commands =====================================================
    public AsyncRelayCommand LoadCommand { get; }

    public AsyncRelayCommand AddIncomeCommand { get; }
    public AsyncRelayCommand UpdateIncomeCommand { get; }
    public AsyncRelayCommand DeleteIncomeCommand { get; }

    public AsyncRelayCommand AddExpenseCommand { get; }
    public AsyncRelayCommand UpdateExpenseCommand { get; }
    public AsyncRelayCommand DeleteExpenseCommand { get; }

    public AsyncRelayCommand AddSalaryCommand { get; }
    public AsyncRelayCommand UpdateSalaryCommand { get; }
    public AsyncRelayCommand DeleteSalaryCommand { get; }

    public AsyncRelayCommand AddAdvanceCommand { get; }
    public AsyncRelayCommand UpdateAdvanceCommand { get; }
    public AsyncRelayCommand DeleteAdvanceCommand { get; }
    public AsyncRelayCommand SettleAdvanceCommand { get; }

    public AsyncRelayCommand AddPtCommand { get; }
    public AsyncRelayCommand UpdatePtCommand { get; }
    public AsyncRelayCommand DeletePtCommand { get; }

    // =====================================================================
    public FinancialEntriesViewModel(
        IServiceScopeFactory scopeFactory,
        IStationContext stationCtx)
    {
        _scopeFactory = scopeFactory;
        _stationCtx = stationCtx;

        // Each command wraps one private async method, and only that method is passed. The
        // null-selection and open-cycle guards therefore live inside the methods.
        LoadCommand            = new AsyncRelayCommand(LoadAsync);

        AddIncomeCommand       = new AsyncRelayCommand(AddIncomeAsync);
        UpdateIncomeCommand    = new AsyncRelayCommand(UpdateIncomeAsync);
        DeleteIncomeCommand    = new AsyncRelayCommand(DeleteIncomeAsync);

        AddExpenseCommand      = new AsyncRelayCommand(AddExpenseAsync);
        UpdateExpenseCommand   = new AsyncRelayCommand(UpdateExpenseAsync);
        DeleteExpenseCommand   = new AsyncRelayCommand(DeleteExpenseAsync);

        AddSalaryCommand       = new AsyncRelayCommand(AddSalaryAsync);
        UpdateSalaryCommand    = new AsyncRelayCommand(UpdateSalaryAsync);
        DeleteSalaryCommand    = new AsyncRelayCommand(DeleteSalaryAsync);

        AddAdvanceCommand      = new AsyncRelayCommand(AddAdvanceAsync);
        UpdateAdvanceCommand   = new AsyncRelayCommand(UpdateAdvanceAsync);
        DeleteAdvanceCommand   = new AsyncRelayCommand(DeleteAdvanceAsync);
        SettleAdvanceCommand   = new AsyncRelayCommand(SettleAdvanceAsync);

        AddPtCommand           = new AsyncRelayCommand(AddPtAsync);
        UpdatePtCommand        = new AsyncRelayCommand(UpdatePtAsync);
        DeletePtCommand        = new AsyncRelayCommand(DeletePtAsync);
    }

    // =====================================================================
    private async Task LoadAsync()
    {
        // A scope per load keeps the mediator, and whatever it resolves, from outliving this call.
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        // Resolve the current open cycle for the active station
        var activeCycle = (await mediator.Send(new GetCyclesQuery(_stationCtx.StationId)))
            .FirstOrDefault(c => c.Status == CycleStatus.Open);

        // FirstOrDefault takes the first Open cycle in the order the query returns it. When none
        // is open, the label is set and the method returns before any collection is touched.
        if (activeCycle is null)
        {
            CycleLabel = "لا توجد دورة مفتوحة";
            _cycleId = Guid.Empty;
            return;
        }

        _cycleId = activeCycle.Id;
        // The label shows StartDate formatted as year/month/day, followed by the cycle's own
        // status label.
        CycleLabel = $"الدورة الحالية: {activeCycle.StartDate:yyyy/MM/dd} ({activeCycle.StatusLabel})";

        // The queries are awaited one after another on the same mediator. Incomes, expenses and
        // salaries are queried by the cycle id, advances with null and false, and categories and
        // employees with no arguments.
        var incomes    = await mediator.Send(new GetAdditionalIncomesQuery(_cycleId));
        var expenses   = await mediator.Send(new GetExpensesQuery(_cycleId));
        var salaries   = await mediator.Send(new GetSalaryPaymentsQuery(_cycleId));
        var advances   = await mediator.Send(new GetEmployeeAdvancesQuery(null, false));
        var categories = await mediator.Send(new GetExpenseCategoriesQuery());
        var employees  = await mediator.Send(new GetEmployeesQuery());

        // Each Refresh replaces one collection and then runs NotifySummaryTotals. A full load
        // therefore recomputes the totals and the partner filter eight times, and only the last
        // pass, after PartnerTxs, sees every list in its final state.
        Refresh(Incomes,    incomes);
        Refresh(Expenses,   expenses);
        Refresh(Salaries,   salaries);
        Refresh(Advances,   advances);
        Refresh(Categories, categories);
        Refresh(Employees,  employees);
        
        // Partners are filled before the transactions, so when the PartnerTxs refresh announces
        // SelectedPartnerSummaryName, the partner list is already current.
        var partners = await mediator.Send(new GetPartnersQuery());
        Refresh(Partners, partners);
        
        var ptList = _cycleId != Guid.Empty ? await mediator.Send(new GetPartnerTransactionsQuery(_cycleId)) : new List<PartnerTransactionDto>();
        Refresh(PartnerTxs, ptList);

        // Nullify edit selections after reload
        SelectedIncome    = null;
        SelectedExpense   = null;
        SelectedSalary    = null;
        SelectedAdvance   = null;
        SelectedPt        = null;
    }
    
    /// <summary>
    /// The totals are computed on every read and not stored. Bindings see new values only when
    /// NotifySummaryTotals raises PropertyChanged for them. For example, incomes of 1000 and 250.5
    /// give a TotalIncomes of 1250.5.
    /// </summary>
    public decimal TotalIncomes => Incomes.Sum(x => x.Amount);
    public decimal TotalExpenses => Expenses.Sum(x => x.Amount);
    public decimal TotalSalaries => Salaries.Sum(x => x.Amount);
    public decimal TotalAdvances => Advances.Sum(x => x.Amount);
    /// <summary>
    /// Adds every transaction's Amount whatever its type, unlike SelectedPartnerTransactionsTotal,
    /// which subtracts refunds.
    /// </summary>
    public decimal TotalPartnerTxsAmount => PartnerTxs.Sum(x => x.Amount);

    /// <summary>
    /// Announces every derived total and both selected-partner values, then rebuilds the filtered
    /// list. Refresh calls it after each collection is replaced.
    /// </summary>
    private void NotifySummaryTotals()
    {
        OnPropertyChanged(nameof(TotalIncomes));
        OnPropertyChanged(nameof(TotalExpenses));
        OnPropertyChanged(nameof(TotalSalaries));
        OnPropertyChanged(nameof(TotalAdvances));
        OnPropertyChanged(nameof(TotalPartnerTxsAmount));
        OnPropertyChanged(nameof(SelectedPartnerSummaryName));
        OnPropertyChanged(nameof(SelectedPartnerTransactionsTotal));
        RefreshFilteredPartnerTxs();
    }

    /// <summary>
    /// The list is cleared and refilled because FilteredPartnerTxs is get-only and keeps one
    /// instance. For example, with PtPartnerId set to partner A and transactions for A, B and A, it
    /// ends up holding the two A entries in their original order.
    /// </summary>
    private void RefreshFilteredPartnerTxs()
    {
        FilteredPartnerTxs.Clear();
        var source = PtPartnerId == Guid.Empty
            ? PartnerTxs
            : PartnerTxs.Where(x => x.PartnerId == PtPartnerId);
        foreach (var tx in source)
            FilteredPartnerTxs.Add(tx);
        // Raises a change for the property itself, in addition to the collection-changed events
        // raised by Clear and Add.
        OnPropertyChanged(nameof(FilteredPartnerTxs));
    }

    /// <summary>
    /// Shared by every list: it empties col, adds the items one at a time in their order, then
    /// re-announces all totals. An empty items sequence leaves col empty, and the totals then read
    /// 0.
    /// </summary>
    private void Refresh<T>(ObservableCollection<T> col, IEnumerable<T> items)
    {
        col.Clear();
        foreach (var i in items) col.Add(i);
        NotifySummaryTotals();
    }

    private void ClearMessages()
    {
        SuccessMessage = "";
        ErrorMessage   = "";
    }

    // ===================== Income CRUD ==================================
    private async Task AddIncomeAsync()
    {
        ClearMessages();
        // Cycle-bound entries need the id of an open cycle. With Guid.Empty the command sets an
        // error message and sends nothing.
        if (_cycleId == Guid.Empty) { ErrorMessage = "لا توجد دورة مفتوحة."; return; }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Send is awaited. Any exception it throws, validation failures included, skips the
            // field resets and the reload below.
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new AddAdditionalIncomeCommand(_cycleId, IncSource, IncAmount, IncDate));
            // Inputs are cleared only after the command succeeds, so a rejected entry stays in the
            // form for correction.
            IncSource  = "";
            IncAmount  = 0;
            IncDate    = DateOnly.FromDateTime(DateTime.Today);
            SuccessMessage = "تمت إضافة الدخل بنجاح.";
            // The reload replaces every list and clears all selections, so the new entry shows up
            // through the query results and is not inserted locally.
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException vex)
        {
            // Validation messages are joined with " | ", so two failures "X" and "Y" become "X |
            // Y". This catch must come before the general one, which C# would otherwise reject as
            // unreachable.
            ErrorMessage = string.Join(" | ", vex.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task UpdateIncomeAsync()
    {
        ClearMessages();
        // With no row selected, the command returns quietly and leaves both messages empty.
        if (SelectedIncome is null) return;
        try
        {
            // The id comes from the selected row, while every editable value comes from the Edit
            // fields. Only the general catch exists here, so a validation failure is turned into
            // text by DescribeError and not by the " | " join.
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new UpdateAdditionalIncomeCommand(SelectedIncome.Id, EditIncSource, EditIncAmount, EditIncDate));
            SuccessMessage = "تم تحديث الدخل بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteIncomeAsync()
    {
        ClearMessages();
        if (SelectedIncome is null) return;
        // Nothing is sent unless the user answers Yes. The prompt shows the source and the amount
        // in format N0, so 1234.4 appears as 1,234 under a culture that groups digits with commas.
        if (MessageBox.Show($"حذف دخل «{SelectedIncome.Source}» بمبلغ {SelectedIncome.Amount:N0}؟",
                "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new DeleteAdditionalIncomeCommand(SelectedIncome.Id));
            SuccessMessage = "تم حذف الدخل بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    // ===================== Expense CRUD =================================
    private async Task AddExpenseAsync()
    {
        ClearMessages();
        if (_cycleId == Guid.Empty) { ErrorMessage = "لا توجد دورة مفتوحة."; return; }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new AddExpenseCommand(_cycleId, ExpCategoryId, ExpAmount, ExpDate, ExpNotes));
            // ExpCategoryId is left as it was, while the amount, notes and date go back to their
            // defaults.
            ExpAmount  = 0;
            ExpNotes   = null;
            ExpDate    = DateOnly.FromDateTime(DateTime.Today);
            SuccessMessage = "تمت إضافة المصروف بنجاح.";
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException vex)
        {
            ErrorMessage = string.Join(" | ", vex.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task UpdateExpenseAsync()
    {
        ClearMessages();
        if (SelectedExpense is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new UpdateExpenseCommand(SelectedExpense.Id, EditExpCategoryId, EditExpAmount, EditExpDate, EditExpNotes));
            SuccessMessage = "تم تحديث المصروف بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteExpenseAsync()
    {
        ClearMessages();
        if (SelectedExpense is null) return;
        // The same confirmation as for incomes, naming the category instead of a source.
        if (MessageBox.Show($"حذف مصروف «{SelectedExpense.CategoryName}» بمبلغ {SelectedExpense.Amount:N0}؟",
                "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new DeleteExpenseCommand(SelectedExpense.Id));
            SuccessMessage = "تم حذف المصروف بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    // ===================== Salary CRUD ==================================
    private async Task AddSalaryAsync()
    {
        ClearMessages();
        if (_cycleId == Guid.Empty) { ErrorMessage = "لا توجد دورة مفتوحة."; return; }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new AddSalaryPaymentCommand(_cycleId, SalEmployeeId, SalAmount, SalDate));
            // SalEmployeeId is kept, so several payments to one employee need no reselection.
            SalAmount = 0;
            SalDate   = DateOnly.FromDateTime(DateTime.Today);
            SuccessMessage = "تم تسجيل الراتب بنجاح.";
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException vex)
        {
            ErrorMessage = string.Join(" | ", vex.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task UpdateSalaryAsync()
    {
        ClearMessages();
        if (SelectedSalary is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new UpdateSalaryPaymentCommand(SelectedSalary.Id, EditSalEmployeeId, EditSalAmount, EditSalDate));
            SuccessMessage = "تم تحديث الراتب بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteSalaryAsync()
    {
        ClearMessages();
        if (SelectedSalary is null) return;
        // The prompt names the employee, whose name comes from the selected row.
        if (MessageBox.Show($"حذف راتب «{SelectedSalary.EmployeeName}» بمبلغ {SelectedSalary.Amount:N0}؟",
                "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new DeleteSalaryPaymentCommand(SelectedSalary.Id));
            SuccessMessage = "تم حذف الراتب بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    // ===================== Advance CRUD =================================
    private async Task AddAdvanceAsync()
    {
        ClearMessages();
        // Advances are global (not cycle-bound) → no _cycleId guard
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Unlike the other adds, this command carries no cycle id, only the employee, amount
            // and date.
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new AddEmployeeAdvanceCommand(AdvEmployeeId, AdvAmount, AdvDate));
            // The employee stays selected; the amount and date are reset.
            AdvAmount = 0;
            AdvDate   = DateOnly.FromDateTime(DateTime.Today);
            SuccessMessage = "تم تسجيل السلفة بنجاح.";
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException vex)
        {
            ErrorMessage = string.Join(" | ", vex.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task UpdateAdvanceAsync()
    {
        ClearMessages();
        if (SelectedAdvance is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new UpdateEmployeeAdvanceCommand(SelectedAdvance.Id, EditAdvEmployeeId, EditAdvAmount, EditAdvDate));
            SuccessMessage = "تم تحديث السلفة بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeleteAdvanceAsync()
    {
        ClearMessages();
        if (SelectedAdvance is null) return;
        if (MessageBox.Show($"حذف سلفة «{SelectedAdvance.EmployeeName}» بمبلغ {SelectedAdvance.Amount:N0}؟",
                "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new DeleteEmployeeAdvanceCommand(SelectedAdvance.Id));
            SuccessMessage = "تم حذف السلفة بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task SettleAdvanceAsync()
    {
        ClearMessages();
        if (SelectedAdvance is null) return;
        // Settling has its own confirmation, with a question icon, and sends only the advance id.
        // The reload afterwards shows whatever the handler changed.
        if (MessageBox.Show($"تسوية سلفة «{SelectedAdvance.EmployeeName}» بمبلغ {SelectedAdvance.Amount:N0}؟",
                "تأكيد التسوية", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new SettleAdvanceCommand(SelectedAdvance.Id));
            SuccessMessage = "تمت تسوية السلفة بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    // ===================== PartnerTx CRUD ================================
    private async Task AddPtAsync()
    {
        ClearMessages();
        // Same open-cycle guard as for incomes, expenses and salaries.
        if (_cycleId == Guid.Empty) { ErrorMessage = "لا توجد دورة مفتوحة."; return; }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new AddPartnerTransactionCommand(_cycleId, PtPartnerId, PtType, PtAmount, PtDate, PtNotes));
            // PtPartnerId and PtType are kept, so further transactions for the same partner need
            // no reselection, and the filtered list stays on that partner after the reload.
            PtAmount = 0;
            PtNotes  = null;
            PtDate   = DateOnly.FromDateTime(DateTime.Today);
            SuccessMessage = "تمت إضافة المعاملة بنجاح.";
            await LoadAsync();
        }
        catch (FluentValidation.ValidationException vex)
        {
            ErrorMessage = string.Join(" | ", vex.Errors.Select(e => e.ErrorMessage));
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task UpdatePtAsync()
    {
        ClearMessages();
        if (SelectedPt is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new UpdatePartnerTransactionCommand(SelectedPt.Id, EditPtPartnerId, EditPtType, EditPtAmount, EditPtDate, EditPtNotes));
            SuccessMessage = "تم تحديث المعاملة بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    private async Task DeletePtAsync()
    {
        ClearMessages();
        if (SelectedPt is null) return;
        // Besides the partner and the amount, the prompt includes the transaction's type label.
        if (MessageBox.Show($"حذف معاملة {SelectedPt.TypeLabel} للشريك «{SelectedPt.PartnerName}» بمبلغ {SelectedPt.Amount:N0}؟",
                "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new DeletePartnerTransactionCommand(SelectedPt.Id));
            SuccessMessage = "تم حذف المعاملة بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }

    /// <summary>
    /// There are three outcomes: a prompt text when no partner is chosen, the partner's name when
    /// the id is found in Partners, and a not-found text when the id is set but absent, for example
    /// before Partners has been filled.
    /// </summary>
    public string SelectedPartnerSummaryName =>
        PtPartnerId == Guid.Empty ? "اختر شريكاً" : Partners.FirstOrDefault(p => p.Id == PtPartnerId)?.Name ?? "شريك غير موجود";
    
    /// <summary>
    /// Net amount for the chosen partner over the loaded cycle's transactions: Refund entries count
    /// negative and every other type positive. A withdrawal of 500 and a refund of 200 therefore
    /// give 300. It returns 0 when no partner is chosen or the partner has no transactions.
    /// </summary>
    public decimal SelectedPartnerTransactionsTotal => PtPartnerId == Guid.Empty 
        ? 0 
        : PartnerTxs
            .Where(x => x.PartnerId == PtPartnerId)
            .Sum(x => x.Type == PartnerTransactionType.Refund ? -x.Amount : x.Amount);
}
