/*
 * Drives a cycle's accounting from first entry to close through requests sent to StationFixture.
 * The first test books readings, prices, free liters, income, an expense, a salary, a fuel
 * purchase and two partners, then checks that the preview, the profit stored on closing and the
 * partner distributions all agree. The second test checks that an open pump session blocks closing
 * and that a loss is carried into the next cycle without being shared out. xUnit builds a new
 * instance for each test, so each test gets its own StationFixture, started in InitializeAsync and
 * released in DisposeAsync.
 */
using FluentValidation;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Accounting.Employees;
using FuelStation.Application.Features.Accounting.Financials;
using FuelStation.Application.Features.Accounting.Partners;
using FuelStation.Application.Features.Fuel.FreeLiters;
using FuelStation.Application.Features.Fuel.FuelPrices;
using FuelStation.Application.Features.Fuel.FuelPurchases;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Fuel.PumpReadings;
using FuelStation.Application.Features.Fuel.Pumps;
using FuelStation.Application.Features.Fuel.Tanks;
using FuelStation.Domain.Enums;
using FuelStation.Tests.Support;

namespace FuelStation.Tests.Accounting;

/// <summary>CloseCycleViewModel (preview, close) and DistributionViewModel (profit and shares of a closed cycle).</summary>
public class CloseCycleTests : IAsyncLifetime
{
    private readonly StationFixture _station = new();
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public Task InitializeAsync() => _station.InitializeAsync();
    public Task DisposeAsync() => _station.DisposeAsync();

    /// <summary>
    /// Looks a pump up by code through GetPumpsQuery, and Single throws if the code is missing or
    /// repeated. This class never creates ع1 or ع2, so the tests rely on them already being there.
    /// </summary>
    private async Task<Guid> Pump(string code) => (await _station.Send(new GetPumpsQuery())).Single(p => p.Code == code).Id;

    /// <summary>A whole pump session as PumpReadingsViewModel saves it: opening, then closing.</summary>
    private async Task Session(Guid pumpId, Guid cycleId, decimal opening, decimal closing)
    {
        await _station.Send(new RecordOpeningReadingCommand(pumpId, cycleId, opening, Today));
        await _station.Send(new RecordClosingReadingCommand(pumpId, cycleId, closing, Today));
    }

    private async Task<Guid> Partner(string name, decimal percent)
    {
        var id = await _station.Send(new AddPartnerCommand(name));
        // The share is dated 30 days before Today, which is earlier than every entry the tests
        // date Today.
        await _station.Send(new SetPartnerShareCommand(id, percent, Today.AddDays(-30)));
        return id;
    }

    [Fact]
    public async Task Preview_counts_every_entry_and_closing_writes_the_same_profit_and_shares_that_distribution_reads_back()
    {
        var cycleId = await _station.CurrentCycleId();
        var petrol = (await _station.Send(new GetFuelTypesQuery())).Single(f => f.Name == "بنزين عادي").Id;
        var petrolTank = (await _station.Send(new GetTanksQuery(_station.StationId))).Single().Id;
        var diesel = await _station.Send(new CreateFuelTypeCommand("ديزل"));
        var dieselTank = await _station.Send(new CreateTankCommand(_station.StationId, diesel, 20000));
        await _station.Send(new CreatePumpCommand(dieselTank, "د1"));

        // Liters are closing minus opening: ع1 gives 300 and ع2 gives 200, so petrol is 500, and
        // د1 adds 100 of diesel, 600 in all.
        await Session(await Pump("ع1"), cycleId, 1000, 1300);
        await Session(await Pump("ع2"), cycleId, 500, 700);
        await Session(await Pump("د1"), cycleId, 0, 100);
        await _station.Send(new SetFuelPriceCommand(petrol, cycleId, 500));
        await _station.Send(new SetFuelPriceCommand(diesel, cycleId, 600));
        await _station.Send(new RecordFreeLitersCommand(petrol, cycleId, 50));
        await _station.Send(new AddAdditionalIncomeCommand(cycleId, "غسيل سيارات", 10000, Today));
        var category = (await _station.Send(new GetExpenseCategoriesQuery())).First().Id;
        await _station.Send(new AddExpenseCommand(cycleId, category, 5000, Today, null));
        var employee = await _station.Send(new AddEmployeeCommand("علي", "عامل", 20000, Today));
        await _station.Send(new AddSalaryPaymentCommand(cycleId, employee, 20000, Today));
        await _station.Send(new AddFuelPurchaseCommand(petrol, petrolTank, 1000, 100, Today, cycleId, 980));
        var ahmed = await Partner("أحمد", 60);
        var omar = await Partner("عمر", 40);

        var preview = await _station.Send(new GetCyclePreviewQuery(cycleId));
        // Sold is distributed minus free, 600 − 50 = 550. Revenue is 450 petrol liters at 500 plus
        // 100 diesel liters at 600, 225000 + 60000 = 285000.
        Assert.Equal((600m, 550m, 50m, 285000m), (preview.TotalDistributedLiters, preview.TotalSoldLiters, preview.TotalFreeLiters, preview.FuelRevenue));
        Assert.Equal((10000m, 5000m, 20000m, 0m, 100000m, 2000m), (preview.ExtraIncome, preview.Expenses, preview.Salaries,
            preview.Advances, preview.FuelPurchasesCost, preview.FuelShortageCost));
        // TotalCosts is 5000 + 20000 + 0 + 100000 = 125000, so the 2000 shortage cost is not part
        // of it. NetProfit is 285000 + 10000 − 125000 = 170000, and with nothing carried in, all
        // of it is distributable.
        Assert.Equal((125000m, 170000m, 170000m, 0m, 0m), (preview.TotalCosts, preview.NetProfit, preview.DistributableProfit,
            preview.CarryForwardIn, preview.CarryForwardOut));
        var petrolRow = preview.FuelBreakdown.Single(r => r.FuelTypeName == "بنزين عادي");
        Assert.Equal((500m, 50m, 450m, 500m, 225000m, 100000m), (petrolRow.Distributed, petrolRow.Free, petrolRow.Sold,
            petrolRow.SellPrice, petrolRow.Revenue, petrolRow.PurchaseCost));
        Assert.Equal(60000m, preview.FuelBreakdown.Single(r => r.FuelTypeName == "ديزل").Revenue);
        // 60% and 40% of 170000 give 102000 and 68000. Ordering by amount keeps the check
        // independent of the order PartnerShares come in.
        Assert.Equal([(ahmed, 60m, 102000m), (omar, 40m, 68000m)],
            preview.PartnerShares.Select(s => (s.PartnerId, s.Percent, s.Amount)).OrderByDescending(s => s.Amount));

        await _station.Send(new CloseCycleCommand(cycleId));

        // Assert.Single expects exactly one closed cycle, the one just closed.
        var closed = Assert.Single((await _station.Send(new GetCyclesQuery(_station.StationId))).Where(c => c.Status == CycleStatus.Closed));
        Assert.Equal(cycleId, closed.Id);
        var profit = (await _station.Send(new GetCycleProfitQuery(closed.Id)))!;
        // Every figure stored on closing must equal what the preview showed just before, so
        // preview and close have to work the figures out the same way.
        Assert.Equal(
            (preview.TotalDistributedLiters, preview.TotalSoldLiters, preview.FuelRevenue, preview.ExtraIncome, preview.Expenses,
             preview.Salaries, preview.Advances, preview.FuelPurchasesCost, preview.FuelShortageCost, preview.CarryForwardIn,
             preview.NetProfit, preview.CarryForwardOut, preview.DistributableProfit),
            (profit.TotalDistributedLiters, profit.TotalSoldLiters, profit.FuelRevenue, profit.ExtraIncome, profit.Expenses,
             profit.Salaries, profit.Advances, profit.FuelPurchasesCost, profit.FuelShortageCost, profit.CarryForwardIn,
             profit.NetProfit, profit.CarryForwardOut, profit.DistributableProfit));
        var shares = await _station.Send(new GetPartnerDistributionsQuery(closed.Id));
        // The distributions are compared in the order the query returns them, so it must list the
        // larger share first. The name is read from PartnerNameSnapshot.
        Assert.Equal(preview.PartnerShares.Select(s => (s.PartnerId, s.PartnerName, s.Percent, s.Amount)).OrderByDescending(s => s.Amount),
            shares.Select(d => (d.PartnerId, d.PartnerNameSnapshot!, d.Percent, d.Amount)));
    }

    [Fact]
    public async Task Closing_is_refused_while_a_pump_session_is_open_and_a_loss_carries_into_the_next_cycle_undistributed()
    {
        var cycleId = await _station.CurrentCycleId();
        await Partner("أحمد", 100);
        var category = (await _station.Send(new GetExpenseCategoriesQuery())).First().Id;
        await _station.Send(new AddExpenseCommand(cycleId, category, 50000, Today, null));

        var pump = await Pump("ع1");
        // The opening reading alone leaves a pump session open, and closing must fail with a
        // validation error until the closing reading is recorded. Opening and closing both at 2000
        // sell nothing, so the cycle holds only the 50000 expense.
        await _station.Send(new RecordOpeningReadingCommand(pump, cycleId, 2000, Today));
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new CloseCycleCommand(cycleId)));
        await _station.Send(new RecordClosingReadingCommand(pump, cycleId, 2000, Today));

        var preview = await _station.Send(new GetCyclePreviewQuery(cycleId));
        // The whole loss is carried out and nothing is distributable, so closing writes no partner
        // distributions.
        Assert.Equal((-50000m, -50000m, 0m), (preview.NetProfit, preview.CarryForwardOut, preview.DistributableProfit));
        await _station.Send(new CloseCycleCommand(cycleId));
        Assert.Empty(await _station.Send(new GetPartnerDistributionsQuery(cycleId)));
        Assert.Equal(-50000m, (await _station.Send(new GetCycleProfitQuery(cycleId)))!.CarryForwardOut);

        await _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Monthly, Today));
        var next = await _station.CurrentCycleId();
        await _station.Send(new AddAdditionalIncomeCommand(next, "إيجار", 80000, Today));
        var nextPreview = await _station.Send(new GetCyclePreviewQuery(next));
        // The next cycle starts from the −50000 carried in, so its 80000 income nets 80000 − 50000
        // = 30000, and all of it goes to the single partner at 100%.
        Assert.Equal((-50000m, 30000m, 30000m), (nextPreview.CarryForwardIn, nextPreview.NetProfit, nextPreview.DistributableProfit));
        Assert.Equal(30000m, Assert.Single(nextPreview.PartnerShares).Amount);

        // Closed the same day as the loss: the later close is the previous cycle, the loss is settled.
        await _station.Send(new CloseCycleCommand(next));
        await _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Daily, Today));
        var third = await _station.CurrentCycleId();
        Assert.Equal(0m, (await _station.Send(new GetCyclePreviewQuery(third))).CarryForwardIn);
        await _station.Send(new CloseCycleCommand(third));
        Assert.Equal(0m, (await _station.Send(new GetCycleProfitQuery(third)))!.CarryForwardIn);
    }
}
