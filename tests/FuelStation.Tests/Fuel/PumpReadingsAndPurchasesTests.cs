/*
 * Covers pump reading sessions, fuel purchases and the cycle preview on one station shared by the
 * whole class. Each test therefore builds its own fuel type, tank and pumps, and filters shared
 * lists down to them. The tank stock these tests track rises by each purchase's received quantity
 * and falls by each closed session's closing minus opening reading. Open sessions do not count.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Fuel.FuelPurchases;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Fuel.PumpReadings;
using FuelStation.Application.Features.Fuel.Pumps;
using FuelStation.Application.Features.Fuel.Tanks;
using FuelStation.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Tests.Fuel;

/// <summary>Requests as PumpReadingsViewModel, FuelPurchasesViewModel and the cycle preview send them;
/// each test has its own fuel type, tank and pumps on the shared station.</summary>
public class PumpReadingsAndPurchasesTests(StationFixture station) : IClassFixture<StationFixture>
{
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Uses name both for the fuel type and as the pump code prefix (name-1, name-2, ...), which
    /// keeps codes unique between tests; every tank holds 20000.
    /// </summary>
    private async Task<(Guid FuelType, Guid Tank, Guid Cycle, Guid[] Pumps)> TankWithPumps(string name, int pumps)
    {
        var fuelType = await station.Send(new CreateFuelTypeCommand(name));
        var tank = await station.Send(new CreateTankCommand(station.StationId, fuelType, 20000));
        var ids = new Guid[pumps];
        for (var i = 0; i < pumps; i++) ids[i] = await station.Send(new CreatePumpCommand(tank, $"{name}-{i + 1}"));
        var cycle = await station.CurrentCycleId();
        return (fuelType, tank, cycle, ids);
    }

    private async Task<decimal> Stock(Guid tank) =>
        (await station.Send(new GetTanksQuery(station.StationId))).Single(t => t.Id == tank).Stock;

    /// <summary>
    /// The current cycle is shared with the other tests, so only readings on this test's pumps are
    /// kept.
    /// </summary>
    private async Task<List<PumpReadingDto>> Readings(Guid cycle, Guid[] pumps) =>
        (await station.Send(new GetCyclePumpReadingsQuery(cycle))).Where(r => pumps.Contains(r.PumpId)).ToList();

    [Fact]
    public async Task Sessions_are_opened_listed_closed_edited_and_deleted_and_the_tank_stock_follows()
    {
        var (fuelType, tank, cycle, p) = await TankWithPumps("بنزين 92", 2);
        // Receives 10000 into the tank, which becomes its starting stock.
        await station.Send(new AddFuelPurchaseCommand(fuelType, tank, 10000, 2, Today, cycle, 10000));
        await station.Send(new RecordOpeningReadingCommand(p[0], cycle, 1000, Today));
        await station.Send(new RecordOpeningReadingCommand(p[1], cycle, 0, Today));

        var open = (await Readings(cycle, p)).Single(r => r.PumpId == p[0]);
        // An open session reports a closing of 0 and no closing date.
        Assert.Equal(("بنزين 92-1", "بنزين 92", 1000m, Today, 0m, (DateOnly?)null),
            (open.PumpCode, open.FuelTypeName, open.Opening, open.OpeningDate, open.Closing, open.ClosingDate));
        // A second opening on a pump whose session is still open is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            station.Send(new RecordOpeningReadingCommand(p[0], cycle, 1000, Today)));

        // SaveAll sends every saved row; an open one goes without a closing (a cascaded date may come along) and stays open.
        await station.Send(new UpdatePumpReadingCommand(open.Id, 1000, Today, null, Today));
        await station.Send(new RecordClosingReadingCommand(p[0], cycle, 1500, Today));
        await station.Send(new RecordClosingReadingCommand(p[1], cycle, 500, Today));
        // 10000 − (1500 − 1000) − (500 − 0) = 9000.
        Assert.Equal(9000, await Stock(tank));

        await station.Send(new UpdatePumpReadingCommand(open.Id, 1000, Today, 1300, Today));
        // Lowering the first closing to 1300 cuts that session's draw from 500 to 300, so stock
        // rises by 200 to 9200.
        Assert.Equal(9200, await Stock(tank));
        // A closing below the opening reading is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            station.Send(new UpdatePumpReadingCommand(open.Id, 1000, Today, 900, Today)));

        var other = (await Readings(cycle, p)).Single(r => r.PumpId == p[1]);
        await station.Send(new DeletePumpReadingCommand(other.Id));
        // Deleting the second pump's closed session gives back its 500: 9200 + 500 = 9700.
        Assert.Equal(9700, await Stock(tank));
        Assert.Equal((1300m, (DateOnly?)Today), (await Readings(cycle, p)).Select(r => (r.Closing, r.ClosingDate)).Single());

        // A closed session sent back without a closing reopens it, refused while the pump has another open one.
        await station.Send(new RecordOpeningReadingCommand(p[0], cycle, 1300, Today));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            station.Send(new UpdatePumpReadingCommand(open.Id, 1000, Today, null, null)));
    }

    [Fact]
    public async Task Purchases_are_listed_by_tank_and_for_the_station_and_a_delete_takes_the_received_quantity_off()
    {
        var (fuelType, tank, cycle, _) = await TankWithPumps("سولار", 0);
        var shortOne = await station.Send(new AddFuelPurchaseCommand(fuelType, tank, 1000, 2, Today, cycle, 980, "نقص"));
        await station.Send(new AddFuelPurchaseCommand(fuelType, tank, 500, 2, Today, cycle, 500));

        var byTank = await station.Send(new GetFuelPurchasesQuery(tank));
        var forStation = (await station.Send(new GetAllFuelPurchasesQuery(station.StationId))).Where(x => x.TankId == tank);
        Assert.Equal(byTank.OrderBy(x => x.Id), forStation.OrderBy(x => x.Id));
        Assert.Equal(2, byTank.Count);
        // 1000 ordered and 980 received give a shortage of 20, valued at 20 × 2 = 40. The total of
        // 2000 is the ordered quantity times the unit cost of 2.
        Assert.Equal(new FuelPurchaseDto(shortOne, tank, fuelType, "سولار", 1000, 980, 20, 40, "نقص", 2, 2000, Today, cycle),
            byTank.Single(x => x.Id == shortOne));
        // A purchase without notes reads back with an empty string and zero shortage.
        Assert.Equal(("", 0m), byTank.Where(x => x.Id != shortOne).Select(x => (x.ShortageNotes, x.ShortageQty)).Single());
        // Stock adds only received quantities: 980 + 500 = 1480.
        Assert.Equal(1480, await Stock(tank));

        await station.Send(new DeleteFuelPurchaseCommand(shortOne));
        Assert.Equal(500, await Stock(tank));
        // Reading the Tanks row directly shows that 1480 − 980 = 500 is stored, not only reported
        // by the query.
        Assert.Equal(500, await station.Db(db => db.Tanks.Where(t => t.Id == tank).Select(t => t.Stock).SingleAsync()));

        // A zero quantity fails validation.
        await Assert.ThrowsAsync<ValidationException>(() =>
            station.Send(new AddFuelPurchaseCommand(fuelType, tank, 0, 2, Today, cycle, 0)));
    }

    [Fact]
    public async Task Cycle_preview_counts_a_closed_session_and_not_an_open_one()
    {
        var (_, _, cycle, p) = await TankWithPumps("بنزين 95", 1);
        await station.Send(new RecordOpeningReadingCommand(p[0], cycle, 1000, Today));
        await station.Send(new RecordClosingReadingCommand(p[0], cycle, 1300, Today));
        await station.Send(new RecordOpeningReadingCommand(p[0], cycle, 1300, Today));

        var preview = await station.Send(new GetCyclePreviewQuery(cycle));
        // Only the closed 1000 → 1300 session counts, giving 300; the open session at 1300 adds
        // nothing. SingleOrDefault with ?. turns a missing row into a failed comparison instead of
        // an exception.
        Assert.Equal(300m, preview.FuelBreakdown.SingleOrDefault(r => r.FuelTypeName == "بنزين 95")?.Distributed);
    }
}
