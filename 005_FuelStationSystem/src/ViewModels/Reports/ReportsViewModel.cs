/*
 * Builds the reports screen: it loads closed cycles, partners and fuel types for one station, then
 * turns each print command into a MediatR query, renders the result to PDF bytes with
 * PdfReportService, and saves and opens the file through a save dialog. Every operation creates
 * its own DI scope and resolves IMediator from it. The print methods share one pattern: set
 * IsBusy, clear the status, send the query, build the PDF, then SavePdf. Any exception becomes
 * StatusMessage with HasError set. IsBusy and the two selections drive the commands' CanExecute,
 * so UpdateCanExecute must run whenever any of them changes.
 */
using System.IO;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Accounting.Partners;
using FuelStation.Domain.Enums;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Reports;
using FuelStation.Infrastructure.Reports;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Reports;

/// <summary>
/// Holds only a scope factory and a station id, never a long-lived mediator, so scoped services are
/// created and disposed per operation.
/// </summary>
public class ReportsViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Fixed at construction; every station-aware query in this class is sent with this id.
    /// </summary>
    private readonly Guid _stationId;

    public ReportsViewModel(IServiceScopeFactory scopeFactory, Guid stationId)
    {
        _scopeFactory = scopeFactory;
        _stationId = stationId;

        // LoadCommand has no CanExecute predicate, so it stays enabled even while a print is
        // running.
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // Cycle-based reports need a selected cycle and partner statements need a selected
        // partner; the operational reports need only that nothing else is running.
        PrintCycleReportCommand = new AsyncRelayCommand(
            PrintCycleReportAsync, () => SelectedCycle != null && !IsBusy);
        PrintPartnersCycleReportCommand = new AsyncRelayCommand(
            PrintPartnersCycleReportAsync, () => SelectedCycle != null && !IsBusy);
        PrintPartnerStatementCommand = new AsyncRelayCommand(
            PrintPartnerStatementAsync, () => SelectedPartner != null && !IsBusy);
        PrintPartnerStatementByDateCommand = new AsyncRelayCommand(
            PrintPartnerStatementByDateAsync, () => SelectedPartner != null && !IsBusy);
        PrintFuelReportCommand = new AsyncRelayCommand(
            PrintFuelReportAsync, () => !IsBusy);
        PrintPumpReadingsCommand = new AsyncRelayCommand(
            PrintPumpReadingsAsync, () => !IsBusy);
        PrintTankMovementCommand = new AsyncRelayCommand(
            PrintTankMovementAsync, () => !IsBusy);
        PrintFreeLitersReportCommand = new AsyncRelayCommand(
            PrintFreeLitersReportAsync, () => !IsBusy);
    }

    /// <summary>
    /// Re-queries every print command's predicate. The predicates read SelectedCycle,
    /// SelectedPartner and IsBusy, so those three setters call this; the date and fuel-type filters
    /// feed no predicate and skip it.
    /// </summary>
    private void UpdateCanExecute()
    {
        PrintCycleReportCommand.RaiseCanExecuteChanged();
        PrintPartnersCycleReportCommand.RaiseCanExecuteChanged();
        PrintPartnerStatementCommand.RaiseCanExecuteChanged();
        PrintPartnerStatementByDateCommand.RaiseCanExecuteChanged();
        PrintFuelReportCommand.RaiseCanExecuteChanged();
        PrintPumpReadingsCommand.RaiseCanExecuteChanged();
        PrintTankMovementCommand.RaiseCanExecuteChanged();
        PrintFreeLitersReportCommand.RaiseCanExecuteChanged();
    }

    // ── بيانات محمّلة ────────────────────────────────────────────
    private List<CycleDto> _closedCycles = [];
    /// <summary>
    /// Filled by LoadAsync with only closed cycles, newest start date first; the setter is private,
    /// so this class alone replaces the list.
    /// </summary>
    public List<CycleDto> ClosedCycles
    {
        get => _closedCycles;
        private set => SetProperty(ref _closedCycles, value);
    }

    private CycleDto? _selectedCycle;
    public CycleDto? SelectedCycle
    {
        get => _selectedCycle;
        // Raising CanExecuteChanged after the assignment lets the two cycle-report buttons enable
        // or disable as soon as a cycle is picked or cleared.
        set { SetProperty(ref _selectedCycle, value); UpdateCanExecute(); }
    }

    private List<PartnerDto> _partners = [];
    public List<PartnerDto> Partners
    {
        get => _partners;
        private set => SetProperty(ref _partners, value);
    }

    private PartnerDto? _selectedPartner;
    public PartnerDto? SelectedPartner
    {
        get => _selectedPartner;
        // Same as SelectedCycle, but it governs the two partner-statement commands.
        set { SetProperty(ref _selectedPartner, value); UpdateCanExecute(); }
    }

    // كشف الشريك حسب للتاريخ
    private static DateTime StartOfThisMonth => new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// The first day of next month minus one day is the last day of this month, so in a 30-day
    /// month this is day 30, and in the second month of a leap year it is day 29.
    /// </summary>
    private static DateTime EndOfThisMonth => StartOfThisMonth.AddMonths(1).AddDays(-1);

    /// <summary>
    /// The default range is read when the view model is built, so it covers the month that was
    /// current at construction, not at print time.
    /// </summary>
    private DateTime _partnerStatementFrom = StartOfThisMonth;
    public DateTime PartnerStatementFrom
    {
        get => _partnerStatementFrom;
        set => SetProperty(ref _partnerStatementFrom, value);
    }
    private DateTime _partnerStatementTo = EndOfThisMonth;
    public DateTime PartnerStatementTo
    {
        get => _partnerStatementTo;
        set => SetProperty(ref _partnerStatementTo, value);
    }

    // فلاتر التقارير
    private List<FuelTypeDto> _fuelTypes = [];
    public List<FuelTypeDto> FuelTypes
    {
        get => _fuelTypes;
        private set => SetProperty(ref _fuelTypes, value);
    }

    /// <summary>
    /// Each report has its own window, set when the view model is built: three months back for fuel
    /// consumption and one month back for pumps, tanks and free liters, each ending today.
    /// </summary>
    private DateTime _fuelFrom = DateTime.Today.AddMonths(-3);
    public DateTime FuelFrom { get => _fuelFrom; set => SetProperty(ref _fuelFrom, value); }
    private DateTime _fuelTo = DateTime.Today;
    public DateTime FuelTo { get => _fuelTo; set => SetProperty(ref _fuelTo, value); }

    private DateTime _pumpFrom = DateTime.Today.AddMonths(-1);
    public DateTime PumpFrom { get => _pumpFrom; set => SetProperty(ref _pumpFrom, value); }
    private DateTime _pumpTo = DateTime.Today;
    public DateTime PumpTo { get => _pumpTo; set => SetProperty(ref _pumpTo, value); }
    /// <summary>
    /// Null means no fuel type is chosen; the report methods then pass a null Id to the query.
    /// </summary>
    private FuelTypeDto? _pumpFuelType;
    public FuelTypeDto? PumpFuelType { get => _pumpFuelType; set => SetProperty(ref _pumpFuelType, value); }

    private DateTime _tankFrom = DateTime.Today.AddMonths(-1);
    public DateTime TankFrom { get => _tankFrom; set => SetProperty(ref _tankFrom, value); }
    private DateTime _tankTo = DateTime.Today;
    public DateTime TankTo { get => _tankTo; set => SetProperty(ref _tankTo, value); }
    private FuelTypeDto? _tankFuelType;
    public FuelTypeDto? TankFuelType { get => _tankFuelType; set => SetProperty(ref _tankFuelType, value); }

    private DateTime _freeLitersFrom = DateTime.Today.AddMonths(-1);
    public DateTime FreeLitersFrom { get => _freeLitersFrom; set => SetProperty(ref _freeLitersFrom, value); }
    private DateTime _freeLitersTo = DateTime.Today;
    public DateTime FreeLitersTo { get => _freeLitersTo; set => SetProperty(ref _freeLitersTo, value); }
    private FuelTypeDto? _freeLitersFuelType;
    public FuelTypeDto? FreeLitersFuelType
    { get => _freeLitersFuelType; set => SetProperty(ref _freeLitersFuelType, value); }

    // ── الحالة ───────────────────────────────────────────────────
    private bool _isBusy;
    /// <summary>
    /// Private so only the operations toggle it; its setter refreshes all command predicates, which
    /// keeps the print buttons disabled while any load or print runs.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { SetProperty(ref _isBusy, value); UpdateCanExecute(); } }

    private string _statusMessage = string.Empty;
    /// <summary>
    /// Holds the last error or validation text; each print method clears it on start, but LoadAsync
    /// leaves it as it is.
    /// </summary>
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private bool _hasError;
    public bool HasError { get => _hasError; private set => SetProperty(ref _hasError, value); }

    // ── أوامر ───────────────────────────────────────────────────
    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand PrintCycleReportCommand { get; }
    public AsyncRelayCommand PrintPartnersCycleReportCommand { get; }
    public AsyncRelayCommand PrintPartnerStatementCommand { get; }
    public AsyncRelayCommand PrintPartnerStatementByDateCommand { get; }
    public AsyncRelayCommand PrintFuelReportCommand { get; }
    public AsyncRelayCommand PrintPumpReadingsCommand { get; }
    public AsyncRelayCommand PrintTankMovementCommand { get; }
    public AsyncRelayCommand PrintFreeLitersReportCommand { get; }

    // ── تحميل ────────────────────────────────────────────────────
    private async Task LoadAsync()
    {
        // LoadAsync has no catch block, so a failing query is not turned into StatusMessage here;
        // the finally still clears IsBusy.
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // The three queries run one after another on the same scoped mediator; only the cycle
            // query is filtered by station.
            var cycles = await mediator.Send(new GetCyclesQuery(_stationId));
            var partners = await mediator.Send(new GetPartnersQuery());
            var fuelTypes = await mediator.Send(new GetFuelTypesQuery());

            // Only cycles with status Closed are offered, ordered by StartDate descending, so the
            // latest closed cycle comes first.
            ClosedCycles = cycles.Where(c => c.Status == CycleStatus.Closed)
                .OrderByDescending(c => c.StartDate).ToList();
            Partners = partners.ToList();
            FuelTypes = fuelTypes.ToList();
        }
        finally { IsBusy = false; }
    }

    // ── تقارير الدورة ───────────────────────────────────────────
    private async Task PrintCycleReportAsync()
    {
        // Guards against the command running with no cycle, since CanExecute alone does not stop a
        // direct call.
        if (SelectedCycle == null) return;
        // Resets the status so that an old error is not shown next to a new result.
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var report = await scope.ServiceProvider.GetRequiredService<IMediator>()
                .Send(new GetCycleFinancialReportQuery(SelectedCycle.Id));
            var pdf = PdfReportService.GenerateCycleFinancialReport(report);
            // The file name gets the cycle's start as a six-digit year-and-month suffix; the user
            // can still rename it in the dialog.
            SavePdf(pdf, $"تقرير_مالي_{SelectedCycle.StartDate:yyyyMM}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    // ── تقرير الشركاء (حسب الدورة المحددة) ──────────────────────
    private async Task PrintPartnersCycleReportAsync()
    {
        if (SelectedCycle == null) return;
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var report = await scope.ServiceProvider.GetRequiredService<IMediator>()
                .Send(new GetPartnersCycleReportQuery(SelectedCycle.Id, _stationId));
            var pdf = PdfReportService.GeneratePartnersCycleReport(report);
            SavePdf(pdf, $"نسب_وأرباح_الشركاء_{SelectedCycle.StartDate:yyyyMM}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    // ── كشف حساب الشريك الكامل ──────────────────────────────────
    private async Task PrintPartnerStatementAsync()
    {
        if (SelectedPartner == null) return;
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var stmt = await scope.ServiceProvider.GetRequiredService<IMediator>()
                .Send(new GetPartnerStatementQuery(SelectedPartner.Id, _stationId));
            var pdf = PdfReportService.GeneratePartnerStatement(stmt);
            SavePdf(pdf, $"كشف_{SelectedPartner.Name}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    // ── كشف حساب الشريك حسب للتاريخ ────────────────────────────
    private async Task PrintPartnerStatementByDateAsync()
    {
        if (SelectedPartner == null) return;
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            // DateOnly.FromDateTime drops the time part, so only the calendar days picked in the
            // UI reach the query.
            var from = DateOnly.FromDateTime(PartnerStatementFrom);
            var to = DateOnly.FromDateTime(PartnerStatementTo);

            // The range is checked before any scope is created; equal dates pass and cover a
            // single day. The early return still runs the finally, which clears IsBusy.
            if (from > to)
            {
                StatusMessage = "تاريخ البداية يجب أن يسبق تاريخ النهاية.";
                HasError = true;
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var stmt = await scope.ServiceProvider.GetRequiredService<IMediator>()
                .Send(new GetPartnerStatementByDateQuery(SelectedPartner.Id, _stationId, from, to));
            var pdf = PdfReportService.GeneratePartnerStatement(stmt);
            // The partner name and both dates as yyyyMMdd go into the suggested file name, so
            // statements for different ranges get different names.
            SavePdf(pdf, $"كشف_{SelectedPartner.Name}_{from:yyyyMMdd}_{to:yyyyMMdd}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    // ── تقارير التشغيل ───────────────────────────────────────────
    private async Task PrintFuelReportAsync()
    {
        // Uses the fuel window from FuelFrom and FuelTo; this report takes no fuel-type filter.
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var m = scope.ServiceProvider.GetRequiredService<IMediator>();
            var from = DateOnly.FromDateTime(FuelFrom);
            var to = DateOnly.FromDateTime(FuelTo);
            var report = await m.Send(new GetFuelConsumptionReportQuery(_stationId, from, to));
            var pdf = PdfReportService.GenerateFuelConsumptionReport(report);
            // The file name holds only the year and month of each end, so two ranges inside the
            // same months suggest the same name.
            SavePdf(pdf, $"استهلاك_الوقود_{from:yyyyMM}_{to:yyyyMM}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Sends the pump window and the optional fuel-type Id; the suggested file name carries only
    /// the start month.
    /// </summary>
    private async Task PrintPumpReadingsAsync()
    {
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var m = scope.ServiceProvider.GetRequiredService<IMediator>();
            var report = await m.Send(new GetPumpReadingsReportQuery(_stationId,
                DateOnly.FromDateTime(PumpFrom), DateOnly.FromDateTime(PumpTo), PumpFuelType?.Id));
            var pdf = PdfReportService.GeneratePumpReadingsReport(report);
            SavePdf(pdf, $"قراءات_المضخات_{DateOnly.FromDateTime(PumpFrom):yyyyMM}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Same shape as the pump report but uses the tank window and tank fuel-type filter.
    /// </summary>
    private async Task PrintTankMovementAsync()
    {
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var m = scope.ServiceProvider.GetRequiredService<IMediator>();
            var report = await m.Send(new GetTankMovementReportQuery(_stationId,
                DateOnly.FromDateTime(TankFrom), DateOnly.FromDateTime(TankTo), TankFuelType?.Id));
            var pdf = PdfReportService.GenerateTankMovementReport(report);
            SavePdf(pdf, $"حركة_الخزانات_{DateOnly.FromDateTime(TankFrom):yyyyMM}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Uses the free-liters window and optional fuel type; the file name holds the start and end
    /// months.
    /// </summary>
    private async Task PrintFreeLitersReportAsync()
    {
        IsBusy = true; StatusMessage = string.Empty; HasError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var m = scope.ServiceProvider.GetRequiredService<IMediator>();
            var report = await m.Send(new GetFreeLitersReportQuery(_stationId,
                DateOnly.FromDateTime(FreeLitersFrom), DateOnly.FromDateTime(FreeLitersTo), FreeLitersFuelType?.Id));
            var pdf = PdfReportService.GenerateFreeLitersReport(report);
            SavePdf(pdf, $"اللترات_المجانية_{DateOnly.FromDateTime(FreeLitersFrom):yyyyMM}_{DateOnly.FromDateTime(FreeLitersTo):yyyyMM}.pdf");
        }
        catch (Exception ex) { StatusMessage = DescribeError(ex); HasError = true; }
        finally { IsBusy = false; }
    }

    // ── حفظ PDF والفتح ──────────────────────────────────────────
    private static void SavePdf(byte[] pdf, string suggestedName)
    {
        // The filter and DefaultExt keep the saved name ending in .pdf even if the user types it
        // without one.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = suggestedName,
            DefaultExt = ".pdf"
        };
        // ShowDialog returns a nullable bool, and only an explicit true writes; on cancel nothing
        // is saved and no status is set.
        if (dlg.ShowDialog() == true)
        {
            // WriteAllBytes replaces any existing file of that name; an IO failure here is thrown
            // into the caller's catch and appears as StatusMessage.
            File.WriteAllBytes(dlg.FileName, pdf);
            // UseShellExecute set to true lets the operating system open the PDF with the program
            // associated with the .pdf extension.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dlg.FileName,
                    UseShellExecute = true
                });
        }
    }
}
