/*
 * Builds a three-cycle station history once for the test class by sending commands through the
 * fixture's mediator. The order matters to the later steps: the fuel type, tank and pump come
 * before purchases and readings, and partner shares come before any cycle closes. Each cycle is
 * closed before the next one is opened. The cycle and partner ids it keeps are what the report
 * tests query with.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Accounting.Cycles;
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
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Tests.Reports;

/// <summary>
/// One station's data entered through the screens' requests, for the report tests. T = today.
/// Cycle 1 (T-40 .. T, closed): 2,000 L bought at 300 with 1,900 received, pump P1 1,000 → 2,200,
/// 200 L free (lump 10,000), sold at 750; partner A (60%) deposits 5,000 on T-10. Profit 150,000.
/// Cycle 2 (T .. T, closed): P1 2,200 → 2,500 sold at 750; A withdraws 10,000. Profit 225,000.
/// Cycle 3 (T, open): 500 L bought at 320, 50 L free, a P1 session opened at 2,500 and not closed.
/// </summary>
public sealed class ReportScenario : IAsyncLifetime
{
    /// <summary>
    /// Static, so every date in the scenario and in the tests that read it is based on the same
    /// today.
    /// </summary>
    public static readonly DateOnly T = DateOnly.FromDateTime(DateTime.Today);
    public StationFixture Station { get; } = new();
    public Guid FirstCycle { get; private set; }
    public Guid SecondCycle { get; private set; }
    public Guid PartnerA { get; private set; }

    public async Task InitializeAsync()
    {
        var s = Station;
        await s.InitializeAsync();
        var fuel = await s.Send(new CreateFuelTypeCommand("بنزين"));
        var tank = await s.Send(new CreateTankCommand(s.StationId, fuel, 20000));
        var pump = await s.Send(new CreatePumpCommand(tank, "P1"));
        PartnerA = await s.Send(new AddPartnerCommand("شريك أ"));
        var partnerB = await s.Send(new AddPartnerCommand("شريك ب"));
        // Both shares start on T-40, the date cycle 1 is moved back to, so they apply to every
        // cycle's profit split.
        await s.Send(new SetPartnerShareCommand(PartnerA, 60, T.AddDays(-40)));
        await s.Send(new SetPartnerShareCommand(partnerB, 40, T.AddDays(-40)));

        // The seeded station already has one open cycle, which becomes cycle 1 instead of a new
        // one being opened.
        FirstCycle = await Station.CurrentCycleId();
        // Moving the start back to T-40 places the purchase, the readings and the deposit below
        // inside the cycle's dates.
        await s.Send(new UpdateCycleStartDateCommand(FirstCycle, T.AddDays(-40)));
        // Of the 2,000 litres ordered, 1,900 are received; the 100 litre gap is the shortage the
        // purchases report totals.
        await s.Send(new AddFuelPurchaseCommand(fuel, tank, 2000, 300, T.AddDays(-35), FirstCycle, 1900, "نقص"));
        // The meter goes from 1,000 to 2,200, so 1,200 litres pass through the pump.
        await Session(pump, FirstCycle, 1000, T.AddDays(-30), 2200, T.AddDays(-20));
        await s.Send(new RecordFreeLitersCommand(fuel, FirstCycle, 200, 10000, "ضيافة"));
        await s.Send(new SetFuelPriceCommand(fuel, FirstCycle, 750));
        await s.Send(new AddPartnerTransactionCommand(FirstCycle, PartnerA, PartnerTransactionType.Deposit, 5000, T.AddDays(-10), null));
        // Closed on T, the same day cycle 2 opens. This is why cycle 1's payout lands in cycle 2's
        // previous balance.
        await s.Send(new CloseCycleCommand(FirstCycle));

        // Cycle 2 both opens and closes on T.
        SecondCycle = await s.Send(new OpenNewCycleCommand(s.StationId, CycleType.Monthly, T));
        await Session(pump, SecondCycle, 2200, T, 2500, T);
        await s.Send(new SetFuelPriceCommand(fuel, SecondCycle, 750));
        await s.Send(new AddPartnerTransactionCommand(SecondCycle, PartnerA, PartnerTransactionType.Withdrawal, 10000, T, null));
        await s.Send(new CloseCycleCommand(SecondCycle));

        // This third cycle is left open. Its session below gets no closing reading, so the reports
        // count 0 litres for it.
        var open = await s.Send(new OpenNewCycleCommand(s.StationId, CycleType.Monthly, T));
        // Unlike cycle 1's purchase, no received quantity or note is passed here.
        await s.Send(new AddFuelPurchaseCommand(fuel, tank, 500, 320, T, await Station.CurrentCycleId()));
        await s.Send(new RecordFreeLitersCommand(fuel, open, 50));
        await s.Send(new RecordOpeningReadingCommand(pump, open, 2500, T));
    }

    /// <summary>A meter session as PumpReadingsViewModel saves it: opening, then closing.</summary>
    private async Task Session(Guid pump, Guid cycle, decimal opening, DateOnly opened, decimal closing, DateOnly closed)
    {
        // Records the opening reading first, then the closing reading for the same pump and cycle.
        await Station.Send(new RecordOpeningReadingCommand(pump, cycle, opening, opened));
        await Station.Send(new RecordClosingReadingCommand(pump, cycle, closing, closed));
    }

    public Task DisposeAsync() => Station.DisposeAsync();
}
