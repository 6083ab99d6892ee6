/*
 * Lets a station operator record pump meter sessions for the current accounting cycle. LoadAsync
 * pulls pumps, readings, fuel types and prices through MediatR into the master list _allRows, and
 * the selected fuel type filters that list into the bound Rows and Pumps collections. The add
 * commands append unsaved rows (IsNew) whose opening continues the pump's last closing.
 * SaveAllAsync validates every row, sends one command per row and then reloads. Totals and the
 * tank remainder are recomputed whenever the selection or the data change, and each operation
 * opens its own service scope.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.FuelPrices;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Fuel.PumpReadings;
using FuelStation.Application.Features.Fuel.Pumps;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Collections.ObjectModel;
using System.Text;
using System.ComponentModel;
using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Fuel;

/// <summary>
/// شاشة إدخال قراءات العدادات بالجلسات.
/// كل حفظ = جلسة عداد جديدة (فتح + إغلاق).
/// الدورة الحالية تُفتح تلقائياً — لا حاجة لقراءة التانك يدوياً.
/// </summary>
public class PumpReadingsViewModel : ViewModelBase
{
    /// <summary>
    /// Each command creates a short-lived scope from this factory to resolve IMediator or
    /// IAppDbContext, and disposes it when the command ends, so no database context outlives a
    /// single operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICurrentCycleService _cycleService;
    private readonly IStationContext _stationCtx;

    /// <summary>
    /// Filled by LoadAsync and used by SaveAllAsync as the cycle for new opening and closing
    /// readings; until the first load it holds Guid.Empty.
    /// </summary>
    private Guid _currentCycleId;

    private string _cycleLabel = "الدورة الحالية";
    public string CycleLabel { get => _cycleLabel; set => SetProperty(ref _cycleLabel, value); }

    private string _cycleStartDateText = "";
    public string CycleStartDateText { get => _cycleStartDateText; set => SetProperty(ref _cycleStartDateText, value); }

    private FuelTypeDto? _selectedFuelType;
    public FuelTypeDto? SelectedFuelType
    {
        get => _selectedFuelType;
        // The tank recalculation starts without being awaited, so the setter returns at once and
        // the remainder updates when its queries finish; the fuel-type check inside that method
        // discards results from earlier selections.
        set { SetProperty(ref _selectedFuelType, value); UpdatePumpsFilter(); FilterRows(); RecalcTotals(_fuelPrices); RecalcRemainingInTankAsync(); }
    }

    private PumpDto? _selectedPumpForNew;
    public PumpDto? SelectedPumpForNew { get => _selectedPumpForNew; set => SetProperty(ref _selectedPumpForNew, value); }

    private PumpReadingRow? _selectedRow;
    public PumpReadingRow? SelectedRow { get => _selectedRow; set => SetProperty(ref _selectedRow, value); }

    private decimal _totalLiters;
    public decimal TotalLiters { get => _totalLiters; set => SetProperty(ref _totalLiters, value); }

    private decimal _totalRevenue;
    public decimal TotalRevenue { get => _totalRevenue; set => SetProperty(ref _totalRevenue, value); }

    private decimal _remainingInTank;
    /// <summary>الباقي في التانك = إجمالي المشتراه − (إجمالي الإغلاق − إجمالي الفتح).</summary>
    public decimal RemainingInTank { get => _remainingInTank; set => SetProperty(ref _remainingInTank, value); }

    private string _successMessage = "";
    public string SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand SaveAllCommand { get; }
    public AsyncRelayCommand AddSessionCommand { get; }
    public AsyncRelayCommand AddSessionForAllCommand { get; }
    public AsyncRelayCommand DeleteReadingCommand { get; }

    // ── القوائم ──────────────────────────────────────────────────────────────
    private readonly List<PumpReadingRow> _allRows = new();
    private readonly List<PumpDto> _allPumps = new();
    private List<FuelPriceDto> _fuelPrices = new();
    /// <summary>
    /// The one row whose PropertyChanged is currently subscribed to the closing-date cascade, kept
    /// so the handler can be detached before another row takes its place.
    /// </summary>
    private PumpReadingRow? _masterClosingDateRow;

    /// <summary>
    /// Holds the same row objects as _allRows, not copies, so edits made in the grid land in
    /// _allRows and are what SaveAllAsync sends.
    /// </summary>
    public ObservableCollection<PumpReadingRow> Rows { get; } = new();
    public ObservableCollection<FuelTypeDto> FuelTypes { get; } = new();
    public ObservableCollection<PumpDto> Pumps { get; } = new();

    public PumpReadingsViewModel(IServiceScopeFactory scopeFactory, ICurrentCycleService cycleService, IStationContext stationCtx)
    {
        _scopeFactory = scopeFactory;
        _cycleService = cycleService;
        _stationCtx = stationCtx;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        SaveAllCommand = new AsyncRelayCommand(SaveAllAsync);
        AddSessionCommand = new AsyncRelayCommand(AddSessionAsync);
        AddSessionForAllCommand = new AsyncRelayCommand(AddSessionForAllAsync);
        DeleteReadingCommand = new AsyncRelayCommand(DeleteReadingAsync);
    }

    private async Task LoadAsync()
    {
        // Remembered so that a reload, such as the one after saving, returns to the fuel type that
        // was selected instead of jumping to the first one.
        var prevFuelTypeId = SelectedFuelType?.Id;
        var cycleId = await _cycleService.GetCurrentCycleIdAsync();
        _currentCycleId = cycleId;

        CycleLabel = "الدورة الحالية";

        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var db = scope.ServiceProvider.GetRequiredService<FuelStation.Application.Common.Interfaces.IAppDbContext>();
        // Only used for the start-date caption; if no cycle matches, the caption is left empty and
        // loading continues.
        var cycle = await db.AccountingCycles.FirstOrDefaultAsync(c => c.Id == _currentCycleId);
        CycleStartDateText = cycle != null ? $"فتحت في: {cycle.StartDate:yyyy/MM/dd}" : "";
        var pumps = await mediator.Send(new GetPumpsQuery());
        var readings = await mediator.Send(new GetCyclePumpReadingsQuery(cycleId));
        var fuelTypes = await mediator.Send(new GetFuelTypesQuery());
        var prices = await mediator.Send(new GetFuelPricesQuery(cycleId));

        // Rebuilding from the stored readings discards every unsaved IsNew row and any unsaved
        // edits still on screen.
        _allRows.Clear();
        foreach (var r in readings)
            _allRows.Add(new PumpReadingRow
            {
                ReadingId = r.Id, PumpId = r.PumpId, PumpCode = r.PumpCode, FuelTypeName = r.FuelTypeName,
                Opening = r.Opening, OpeningDate = r.OpeningDate.ToDateTime(TimeOnly.MinValue),
                Closing = r.Closing, ClosingDate = r.ClosingDate?.ToDateTime(TimeOnly.MinValue)
            });

        _allPumps.Clear(); _allPumps.AddRange(pumps);
        FuelTypes.Clear(); foreach (var ft in fuelTypes) FuelTypes.Add(ft);
        _fuelPrices = prices;

        var match = prevFuelTypeId != null ? FuelTypes.FirstOrDefault(f => f.Id == prevFuelTypeId) : null;
        // Assigning the field instead of the property skips the setter's own filtering and its
        // unawaited tank query, so the steps below run once and the tank query is awaited.
        _selectedFuelType = match ?? FuelTypes.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedFuelType));
        UpdatePumpsFilter();
        FilterRows(); RecalcTotals(prices);
        await RecalcRemainingInTankAsync();
    }

    /// <summary>
    /// Computes purchases received for the selected fuel type at this station minus liters
    /// dispensed by every closed reading, across all cycles. For example, 10,000 received with
    /// readings 1,000→1,500 and 1,500→1,800 gives 10,000 − 800 = 9,200; a reading whose closing is
    /// still 0 adds nothing. Any failure shows 0.
    /// </summary>
    private async Task RecalcRemainingInTankAsync()
    {
        if (_selectedFuelType is null) { RemainingInTank = 0; return; }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
            // Both sums are limited to tanks of the current station, so purchases and readings of
            // other stations never enter the figure.
            var stationId = _stationCtx.StationId;
            var fuelTypeId = _selectedFuelType.Id;
            // The nullable cast makes SumAsync return null when no rows match, which becomes 0
            // instead of an exception.
            var received = await db.FuelPurchases
                .Where(p => p.Tank.StationId == stationId && p.FuelTypeId == fuelTypeId)
                .SumAsync(p => (decimal?)p.ReceivedQty) ?? 0m;

            // Only rows with a closing above 0 count, since a 0 closing marks a session still open
            // and would otherwise contribute a negative amount.
            var closedOut = await db.PumpReadings
                .Where(r => r.Pump.Tank.StationId == stationId
                         && r.Pump.Tank.FuelTypeId == fuelTypeId
                         && r.Closing > 0)
                .SumAsync(r => (decimal?)(r.Closing - r.Opening)) ?? 0m;

            // A later fuel-type change started its own query; this older result is dropped.
            if (_selectedFuelType?.Id == fuelTypeId) RemainingInTank = received - closedOut;
        }
        catch
        {
            RemainingInTank = 0;
        }
    }

    // ── فلترة: حسب نوع الوقود فقط — الدورة الحالية فقط ────────────────────────

    private void UpdatePumpsFilter()
    {
        // Pumps are matched to the fuel type by name, not by id; with no selection the list stays
        // empty.
        Pumps.Clear();
        if (_selectedFuelType is null) return;
        foreach (var p in _allPumps.Where(p => p.FuelTypeName == _selectedFuelType.Name))
            Pumps.Add(p);
        // Preselects the first pump so AddSessionAsync has a target; it becomes null when the fuel
        // type has no pumps.
        SelectedPumpForNew = Pumps.FirstOrDefault();
    }

    private void FilterRows()
    {
        Rows.Clear();
        if (_selectedFuelType is null)
        {
            AttachMasterClosingDateCascade();
            return;
        }

        var ft = _selectedFuelType;

        foreach (var r in _allRows.Where(r => r.FuelTypeName == ft.Name))
            Rows.Add(r);

        // Runs even when Rows is empty, so the previous master row is detached and no stale row
        // keeps driving the cascade.
        AttachMasterClosingDateCascade();
    }

    // Cascade closing date: when the first row's date changes, sync all other rows to the same.
    private void AttachMasterClosingDateCascade()
    {
        // Unsubscribing first keeps exactly one row attached; without it every former first row
        // would still push its date onto the grid.
        if (_masterClosingDateRow is not null)
            _masterClosingDateRow.PropertyChanged -= OnMasterClosingDateChanged;

        _masterClosingDateRow = Rows.FirstOrDefault();
        if (_masterClosingDateRow is not null)
            _masterClosingDateRow.PropertyChanged += OnMasterClosingDateChanged;
    }

    /// <summary>
    /// Only ClosingDate changes on the first visible row propagate. Setting the other rows' dates
    /// raises their own PropertyChanged, but those rows are not subscribed, so the handler does not
    /// recurse.
    /// </summary>
    private void OnMasterClosingDateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PumpReadingRow.ClosingDate)) return;
        if (sender is not PumpReadingRow master) return;
        foreach (var row in Rows)
            if (!ReferenceEquals(row, master))
                row.ClosingDate = master.ClosingDate;
    }

    /// <summary>
    /// With no fuel type selected the totals span every loaded row. Revenue prices each row by its
    /// fuel type's SellPrice, or 0 when the cycle has no price for it: 500 distributed liters at
    /// 2.5 add 1,250.
    /// </summary>
    private void RecalcTotals(List<FuelPriceDto> prices)
    {
        var rows = _selectedFuelType is null ? _allRows : _allRows.Where(r => r.FuelTypeName == _selectedFuelType.Name).ToList();
        TotalLiters = rows.Sum(r => r.DistributedLiters);
        TotalRevenue = rows.Sum(r => { var sp = prices.FirstOrDefault(p => p.FuelTypeName == r.FuelTypeName)?.SellPrice ?? 0; return r.DistributedLiters * sp; });
    }

    // ── إنشاء صف جلسة جديدة (مشترك بين الزر وإضافة الكل) ──────────────────────

    /// <summary>يضيف صفاً للجلسة الجديدة ويرجع الصف، أو يرجع رسالة الخطأ إن تخطّاه.</summary>
    private async Task<(PumpReadingRow? Row, string? Error)> TryCreateSessionRowAsync(IMediator mediator, PumpDto pump)
    {
        // A saved session without a closing date is still open, and a pump may have only one open
        // session at a time.
        if (_allRows.Any(r => r.PumpId == pump.Id && r.ClosingDate is null && !r.IsNew))
            return (null, $"يوجد جلسة مفتوحة للمضخة ({pump.Code}). أغلقها أولاً.");

        // Also blocks a second unsaved session for the same pump, which keeps
        // AddSessionForAllAsync from doubling rows when it runs twice before a save.
        if (_allRows.Any(r => r.PumpId == pump.Id && r.IsNew))
            return (null, $"توجد جلسة جديدة غير محفوظة بالفعل للمضخة ({pump.Code}).");

        // The opening reading carries on from the pump's last closing reading, so consecutive
        // sessions form a continuous meter sequence. A closing typed on screen but not yet saved
        // counts too, since the save closes that session before it opens this one.
        var lastClosing = await mediator.Send(new GetLastClosingReadingQuery(pump.Id));
        // DefaultIfEmpty(0) keeps Max from throwing when the pump has no closed row on screen.
        // Example: a stored last closing of 1,200 and a typed but unsaved closing of 1,500 give an
        // opening of 1,500.
        var typedClosing = _allRows.Where(r => r.PumpId == pump.Id && !r.IsNew && r.ClosingDate.HasValue).Select(r => r.Closing).DefaultIfEmpty(0m).Max();
        var row = new PumpReadingRow
        {
            ReadingId = Guid.Empty, PumpId = pump.Id, PumpCode = pump.Code, FuelTypeName = pump.FuelTypeName,
            Opening = Math.Max(lastClosing, typedClosing), OpeningDate = DateTime.Today, IsNew = true
        };
        // The row is added to _allRows only; callers must run FilterRows to show it.
        _allRows.Add(row);
        return (row, null);
    }

    // ── إضافة جلسات جديدة لعدادات نوع الوقود (الدورة الحالية فقط) ───────────────
    private async Task AddSessionAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        if (SelectedPumpForNew is null) { ErrorMessage = "اختر المضخة أولاً"; return; }

        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        var (row, error) = await TryCreateSessionRowAsync(mediator, SelectedPumpForNew);
        if (row is null) { ErrorMessage = error ?? "تعذّرت إضافة الجلسة"; return; }

        // Needed because TryCreateSessionRowAsync does not touch Rows.
        FilterRows();
        SuccessMessage = $"أُضيفت جلسة جديدة للمضخة ({row.PumpCode}) — قراءة الفتح: {row.Opening:N0}. اضغط حفظ لتسجيلها.";
    }

    // ── الإضافة السريعة: جلسة لكل عداد من عدادات نوع الوقود المحدد (دفعة واحدة) ─
    // تتخطّى أي عداد لديه جلسة مفتوحة أو جديدة غير محفوظة بالفعل.
    private async Task AddSessionForAllAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;
        // Pumps holds only the pumps of the selected fuel type, so sessions are added for that
        // type alone.
        if (Pumps.Count == 0) { ErrorMessage = "لا توجد عدادات لنوع الوقود المحدد"; return; }

        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        var added = new List<string>();
        var skipped = new List<string>();

        // Rejections are collected instead of stopping the loop; only their count reaches the
        // message.
        foreach (var pump in Pumps)
        {
            var (row, error) = await TryCreateSessionRowAsync(mediator, pump);
            if (row is not null) added.Add(row.PumpCode);
            else skipped.Add(error ?? pump.Code);
        }

        FilterRows();

        if (added.Count == 0)
        {
            ErrorMessage = "لم تُضَف أي جلسة — كل العدادات لديها جلسة مفتوحة أو جديدة غير محفوظة بالفعل.";
            return;
        }

        SuccessMessage = $"أُضيفت {added.Count} جلسة جديدة لكل العدادات ({_selectedFuelType?.Name}). اضغط حفظ لتسجيلها.";
        if (skipped.Count > 0)
            SuccessMessage += $" — تم تخطي {skipped.Count} عداد كان لديه جلسة مفتوحة أو جديدة بالفعل.";
    }

    // ── حفظ كل الصفوف ─────────────────────────────────────────────────────────
    private async Task SaveAllAsync()
    {
        ErrorMessage = SuccessMessage = string.Empty;

        // Checks and saves cover the rows of every fuel type, visible or not, so sessions entered
        // under another fuel type are not lost by the reload. A closing of 0 means no closing was
        // entered, so that row is not checked.
        var missingDates = _allRows.Where(r => r.Closing > 0 && r.ClosingDate is null).ToList();
        // Both checks run over every row before anything is sent, so a single bad row stops the
        // whole save.
        if (missingDates.Count > 0)
        { ErrorMessage = "يجب إدخال تاريخ الإغلاق: " + string.Join("، ", missingDates.Select(r => r.PumpCode)); return; }

        // Rows with a closing of 0 are exempt, so an open session passes whatever its opening is.
        var invalid = _allRows.Where(r => r.Closing > 0 && r.Closing < r.Opening).ToList();
        if (invalid.Count > 0)
        { ErrorMessage = "قراءة الإغلاق أقل من الفتح: " + string.Join("، ", invalid.Select(r => r.PumpCode)); return; }

        var errors = new StringBuilder();
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        // _allRows keeps loaded rows before added ones, so updates that close earlier sessions are
        // sent before the openings of new sessions for the same pumps. A failing row is recorded
        // and the loop goes on with the rest.
        foreach (var row in _allRows)
        {
            try
            {
                // A new row becomes an opening reading and, when both a closing value and a
                // closing date were entered, also a closing reading on the same pump and cycle.
                if (row.IsNew)
                {
                    await mediator.Send(new RecordOpeningReadingCommand(row.PumpId, _currentCycleId, row.Opening, DateOnly.FromDateTime(row.OpeningDate)));
                    if (row.Closing > 0 && row.ClosingDate.HasValue)
                        await mediator.Send(new RecordClosingReadingCommand(row.PumpId, _currentCycleId, row.Closing, DateOnly.FromDateTime(row.ClosingDate.Value)));
                }
                else
                {
                    // A closing of 0 is sent as null, which leaves the session open.
                    await mediator.Send(new UpdatePumpReadingCommand(
                        row.ReadingId, row.Opening, DateOnly.FromDateTime(row.OpeningDate),
                        row.Closing > 0 ? row.Closing : null,
                        row.ClosingDate.HasValue ? DateOnly.FromDateTime(row.ClosingDate.Value) : null));
                }
            }
            catch (Exception ex) { errors.AppendLine($"عداد {row.PumpCode}: {DescribeError(ex)}"); }
        }

        if (errors.Length > 0) ErrorMessage = errors.ToString();
        else SuccessMessage = "تم حفظ الجلسات بنجاح";
        // Reloads whether or not rows failed, so failed new rows disappear and failed edits revert
        // to their stored values, while the messages set above stay visible.
        await LoadAsync();
    }

    // ── حذف صف أو جلسة ───────────────────────────────────────────────────────
    private async Task DeleteReadingAsync()
    {
        if (SelectedRow is null)
        {
            ErrorMessage = "اختر جلسة من الجدول أولاً";
            return;
        }

        // Unsaved rows exist only in memory, so they are dropped without confirmation or a
        // database call.
        if (SelectedRow.IsNew)
        {
            _allRows.Remove(SelectedRow);
            FilterRows();
            SuccessMessage = "تم إلغاء الجلسة الجديدة";
            return;
        }

        if (MessageBox.Show($"حذف جلسة العداد «{SelectedRow.PumpCode}»\nفتح: {SelectedRow.Opening:N0} — إغلاق: {SelectedRow.Closing:N0}؟",
            "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        ErrorMessage = SuccessMessage = string.Empty;
        // Read before the awaits, so the message and the command do not depend on SelectedRow
        // after the reload replaces the rows.
        var code = SelectedRow.PumpCode;
        var id = SelectedRow.ReadingId;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // On success the reload rebuilds the list from the database; on failure the list stays
            // as it was and only the error is shown.
            await mediator.Send(new DeletePumpReadingCommand(id));
            SuccessMessage = $"تم حذف جلسة العداد ({code}) بنجاح";
            await LoadAsync();
            return;
        }
        catch (Exception ex) { ErrorMessage = DescribeError(ex); }
    }
}
