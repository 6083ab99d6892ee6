/*
 * Runs each report query through the shared StationFixture against the history ReportScenario
 * builds once for the class, then checks the query's totals. It then renders the result with
 * PdfReportService and checks that the same figures appear in the PDF's extracted text. Read links
 * the two steps: it checks the PDF signature, joins the text of every page and asserts each
 * expected figure. Every test therefore depends on the scenario's fixed amounts and on T being
 * today's date.
 */
using FuelStation.Application.Features.Reports;
using FuelStation.Infrastructure.Reports;
using FuelStation.Tests.Support;
using UglyToad.PdfPig;

namespace FuelStation.Tests.Reports;

/// <summary>
/// Each report as ReportsViewModel (or FuelPurchasesViewModel) prints it: the query through
/// IMediator, then PdfReportService; the PDF's text is read back and its figures checked.
/// </summary>
public class ReportPdfTests(ReportScenario scenario) : IClassFixture<ReportScenario>
{
    /// <summary>
    /// Taken from the scenario so that the date ranges used here line up with the dates the
    /// scenario recorded its data under.
    /// </summary>
    private static readonly DateOnly T = ReportScenario.T;
    private StationFixture S => scenario.Station;

    /// <summary>The PDF's text, after checking that every figure (N0, or N2 where given as text) is in it.</summary>
    private static string Read(byte[] pdf, params object[] figures)
    {
        // Checking the first four bytes for the PDF signature before PdfDocument.Open gives a
        // plain assertion failure when the service returns bytes that are not a PDF.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var document = PdfDocument.Open(pdf);
        var text = string.Join("\n", document.GetPages().Select(p => p.Text));
        foreach (var figure in figures)
            Assert.Contains(figure is decimal d ? d.ToString("N0") : (string)figure, text);
        return text;
    }

    [Fact]
    public async Task Cycle_financial_report_shows_litres_sold_revenue_costs_profit_and_partner_shares()
    {
        var report = await S.Send(new GetCycleFinancialReportQuery(scenario.FirstCycle));
        // Net profit 150,000 is 750,000 revenue (1,000 L sold × 750) minus 600,000 purchase cost
        // (2,000 L × 300).
        Assert.Equal((1000m, 750000m, 600000m, 150000m), (report.TotalSoldLiters, report.FuelRevenue, report.FuelPurchasesCost, report.NetProfit));
        // 1,200 is the pump's 2,200 − 1,000, which includes the 200 free litres. 30,000 equals the
        // 100 missing litres at 300 each. 90,000 and 60,000 are the 60% and 40% shares of 150,000.
        var text = Read(PdfReportService.GenerateCycleFinancialReport(report), 1200m, 1000m, 750000m, 600000m, 30000m, 150000m, 90000m, 60000m);
        Assert.Contains("شريك أ", text);
    }

    [Fact]
    public async Task Partners_cycle_report_carries_the_previous_cycles_payout_into_the_previous_balance()
    {
        // Cycle 1 closed on T; cycle 2's withdrawal, also dated T, is not cycle 1's.
        var first = (await S.Send(new GetPartnersCycleReportQuery(scenario.FirstCycle, S.StationId))).Rows.Single(r => r.PartnerName == "شريك أ");
        // Cycle 1 row: no earlier balance, a profit of 60% × 150,000 = 90,000, and the 5,000
        // deposit, giving 95,000.
        Assert.Equal((0m, 90000m, 5000m, 0m, 95000m), (first.PreviousBalance, first.CycleProfit, first.Deposits, first.Withdrawals, first.FinalBalance));
        var report = await S.Send(new GetPartnersCycleReportQuery(scenario.SecondCycle, S.StationId));
        var a = report.Rows.Single(r => r.PartnerName == "شريك أ");
        // previous: cycle 1's 90,000 (it closed the day cycle 2 opened) + the 5,000 deposit; then 135,000 profit − 10,000.
        Assert.Equal((95000m, 135000m, 10000m, 220000m), (a.PreviousBalance, a.CycleProfit, a.Withdrawals, a.FinalBalance));
        // A's 95,000 plus B's 60,000 (40% of cycle 1's 150,000).
        Assert.Equal(155000m, report.TotalPreviousBalance);
        // 370,000 is A's 220,000 plus B's 150,000, where B's figure is 60,000 + 40% × 225,000. The
        // string "100.0%" is looked for as the total of the shares.
        Read(PdfReportService.GeneratePartnersCycleReport(report), 95000m, 135000m, 220000m, 155000m, 370000m, "100.0%");
    }

    [Fact]
    public async Task Partner_statement_lists_profits_deposit_and_withdrawal_with_the_running_balance()
    {
        var statement = await S.Send(new GetPartnerStatementQuery(scenario.PartnerA, S.StationId));
        // 220,000 = 5,000 deposit + 90,000 + 135,000 profits − 10,000 withdrawal.
        Assert.Equal(220000m, statement.FinalBalance);
        Read(PdfReportService.GeneratePartnerStatement(statement), 5000m, 90000m, 135000m, 10000m, 220000m);
    }

    [Fact]
    public async Task Partner_statement_by_date_opens_with_the_balance_before_the_range()
    {
        var statement = await S.Send(new GetPartnerStatementByDateQuery(scenario.PartnerA, S.StationId, T, T));
        // With a range of just T, the first entry is the opening line carrying the 5,000 deposited
        // on T-10. Both cycles' profits and the withdrawal are dated T and fall inside the range.
        Assert.Equal((5000m, 220000m), (statement.Entries[0].Balance, statement.FinalBalance));
        var text = Read(PdfReportService.GeneratePartnerStatement(statement), 5000m, 95000m, 220000m);
        Assert.Contains("رصيد سابق", text);
    }

    [Fact]
    public async Task Fuel_consumption_report_totals_the_closed_cycles_in_the_range()
    {
        var report = await S.Send(new GetFuelConsumptionReportQuery(S.StationId, T.AddDays(-40), T));
        // Only the two closed cycles are counted. Distributed 1,500 = 1,200 + 300. Sold 1,300
        // leaves out cycle 1's 200 free litres. Revenue 975,000 = 1,300 × 750.
        Assert.Equal((2, 1500m, 1300m, 975000m), (report.Cycles.Count, report.GrandTotalDistributed, report.GrandTotalSold, report.GrandTotalRevenue));
        // Litre figures are passed as N2 strings because they are looked for with two decimals.
        // 200 is the free litres and 225,000 is cycle 2's revenue.
        Read(PdfReportService.GenerateFuelConsumptionReport(report), 1500m.ToString("N2"), 1300m.ToString("N2"), 200m.ToString("N2"), 750000m, 225000m, 975000m);
    }

    [Fact]
    public async Task Pump_readings_report_counts_no_litres_for_a_session_still_open()
    {
        var report = await S.Send(new GetPumpReadingsReportQuery(S.StationId, T.AddDays(-40), T, null));
        // One row per session in order: 1,000→2,200, 2,200→2,500, and the session opened at 2,500
        // with no closing reading, which counts as 0.
        Assert.Equal(new[] { 1200m, 300m, 0m }, report.Rows.Select(r => r.Distributed));
        Assert.Equal(1500m, report.TotalDistributed);
        // 2,500 is looked for as a meter reading; it is both cycle 2's closing and the open
        // session's opening.
        Read(PdfReportService.GeneratePumpReadingsReport(report), 1200m, 300m, 1500m, 2500m);
    }

    [Fact]
    public async Task Tank_movement_report_takes_received_litres_closed_sessions_and_free_litres_of_the_period()
    {
        // Cycle 1's free litres fall before the period (the cycle began on T-40).
        var report = await S.Send(new GetTankMovementReportQuery(S.StationId, T.AddDays(-35), T, null));
        // From T-35: received 2,400 = 1,900 + 500, 1,500 litres from the two closed sessions, and
        // free litres only from the open cycle's 50. The last figure, 900, equals 2,400 − 1,500.
        Assert.Equal(new TankMovementSummary(2400m, 1500m, 50m, 900m), report.Summary);
        Assert.Equal(5, report.Rows.Count);
        // 1,900 is cycle 1's received quantity, which appears as its own movement row.
        Read(PdfReportService.GenerateTankMovementReport(report), 1900m, 2400m, 1500m, 900m);
    }

    [Fact]
    public async Task Free_litres_report_lists_each_cycles_free_litres_with_lump_values()
    {
        var report = await S.Send(new GetFreeLitersReportQuery(S.StationId, T.AddDays(-40), T, null));
        // 200 litres from cycle 1 plus 50 from the open cycle. Only cycle 1's entry was recorded
        // with a lump value.
        Assert.Equal((250m, 10000m), (report.TotalLiters, report.TotalLumpValue));
        var text = Read(PdfReportService.GenerateFreeLitersReport(report), 200m, 50m, 250m, 10000m);
        Assert.Contains("ضيافة", text);
    }

    [Fact]
    public async Task Fuel_purchases_report_totals_quantities_costs_and_shortage()
    {
        var report = await S.Send(new GetFuelPurchasesReportQuery(S.StationId));
        // Quantity 2,000 + 500 = 2,500. Cost 600,000 + 500 × 320 (= 160,000) = 760,000. Shortage
        // 2,000 − 1,900 = 100 litres, and 100 × 300 = 30,000. 2,400 is the total received.
        Assert.Equal((2500m, 760000m, 100m, 30000m), (report.TotalQty, report.TotalCost, report.TotalShortageQty, report.TotalShortageCost));
        Read(PdfReportService.GenerateFuelPurchasesReport(report), 2500m, 760000m, 2400m, 30000m, 600000m, 160000m);
    }
}
