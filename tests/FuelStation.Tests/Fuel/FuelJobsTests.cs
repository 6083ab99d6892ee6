/*
 * Sends the fuel screens' requests to a fresh station per test: fuel types, tanks, pumps, prices
 * per accounting cycle and free liters. The seeded station already holds one fuel type, a tank
 * with four pumps, a current cycle and a price of 450 for that type, and several checks count or
 * collide with this seed. Input failures surface as FluentValidation's ValidationException.
 * Refusals that depend on related data, such as deleting something still in use, surface as
 * InvalidOperationException.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Fuel.FreeLiters;
using FuelStation.Application.Features.Fuel.FuelPrices;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Fuel.PumpReadings;
using FuelStation.Application.Features.Fuel.Pumps;
using FuelStation.Application.Features.Fuel.Tanks;
using FuelStation.Domain.Enums;
using FuelStation.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Tests.Fuel;

/// <summary>The fuel screens' requests, sent as their view models send them; a fresh station each test.</summary>
public class FuelJobsTests : IAsyncLifetime
{
    private readonly StationFixture _station = new();
    /// <summary>
    /// Computed once when the class loads; readings and new cycles in these tests are dated with
    /// it.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public Task InitializeAsync() => _station.InitializeAsync();
    public Task DisposeAsync() => _station.DisposeAsync();

    /// <summary>
    /// Finds the seeded fuel type by its exact name; Single throws if more than one type matches.
    /// </summary>
    private async Task<FuelTypeDto> Petrol() => (await _station.Send(new GetFuelTypesQuery())).Single(f => f.Name == "بنزين عادي");
    private Task<List<TankDto>> Tanks() => _station.Send(new GetTanksQuery(_station.StationId));

    [Fact]
    public async Task Fuel_types_create_rename_delete_and_a_duplicate_name_is_refused()
    {
        // The name is trimmed, so the listed type reads without the surrounding spaces and the
        // next create with the bare name is a duplicate.
        var id = await _station.Send(new CreateFuelTypeCommand(" ديزل "));
        Assert.Contains(new FuelTypeDto(id, "ديزل"), await _station.Send(new GetFuelTypesQuery()));
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new CreateFuelTypeCommand("ديزل")));
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new CreateFuelTypeCommand(null!)));

        await _station.Send(new UpdateFuelTypeCommand(id, "ديزل ممتاز"));
        Assert.Contains(new FuelTypeDto(id, "ديزل ممتاز"), await _station.Send(new GetFuelTypesQuery()));
        // Saving a type under its own current name passes; only another type's name, compared
        // after trimming, is refused.
        await _station.Send(new UpdateFuelTypeCommand(id, "ديزل ممتاز"));
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new UpdateFuelTypeCommand(id, " بنزين عادي ")));

        await _station.Send(new DeleteFuelTypeCommand(id));
        Assert.DoesNotContain(await _station.Send(new GetFuelTypesQuery()), f => f.Id == id);
    }

    [Fact]
    public async Task Tanks_create_change_capacity_delete_one_per_fuel_type_and_not_while_pumps_exist()
    {
        var diesel = await _station.Send(new CreateFuelTypeCommand("ديزل"));
        var id = await _station.Send(new CreateTankCommand(_station.StationId, diesel, 5000));
        // A new tank starts at the given capacity; the two zeros are its stock and its pump count.
        Assert.Equal(new TankDto(id, diesel, "ديزل", 5000, 0, 0), (await Tanks()).Single(t => t.Id == id));
        // A second tank for the same fuel type at this station is refused.
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new CreateTankCommand(_station.StationId, diesel, 3000)));

        await _station.Send(new UpdateTankCommand(id, 8000));
        Assert.Equal(8000, (await Tanks()).Single(t => t.Id == id).Capacity);

        var seeded = (await Tanks()).Single(t => t.FuelTypeName == "بنزين عادي");
        Assert.Equal(4, seeded.PumpCount);
        // The seeded tank still has four pumps, so its delete is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new DeleteTankCommand(seeded.Id)));

        await _station.Send(new DeleteTankCommand(id));
        Assert.Equal([seeded.Id], (await Tanks()).Select(t => t.Id));
    }

    [Fact]
    public async Task Pumps_create_rename_list_by_tank_delete_a_duplicate_code_refused_and_not_while_readings_exist()
    {
        var diesel = await _station.Send(new CreateFuelTypeCommand("ديزل"));
        var tank = await _station.Send(new CreateTankCommand(_station.StationId, diesel, 5000));
        var id = await _station.Send(new CreatePumpCommand(tank, "د1"));
        Assert.Equal([new PumpDto(id, tank, "ديزل", "د1")], await _station.Send(new GetPumpsQuery(tank)));
        // A null tank lists every pump: the four seeded ones plus this one.
        Assert.Equal(5, (await _station.Send(new GetPumpsQuery(null))).Count);
        // ع1 is the code of a seeded pump on another tank, so pump codes are unique across tanks
        // and compared after trimming.
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new CreatePumpCommand(tank, " ع1 ")));

        await _station.Send(new UpdatePumpCommand(id, "د2"));
        Assert.Equal("د2", Assert.Single(await _station.Send(new GetPumpsQuery(tank))).Code);
        await _station.Send(new UpdatePumpCommand(id, "د2"));
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new UpdatePumpCommand(id, " ع1 ")));

        var read = (await _station.Send(new GetPumpsQuery(null))).First(p => p.Code == "ع1");
        // A single opening reading is enough to block the pump's delete.
        await _station.Send(new RecordOpeningReadingCommand(read.Id, await _station.CurrentCycleId(), 100, Today));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new DeletePumpCommand(read.Id)));

        await _station.Send(new DeletePumpCommand(id));
        Assert.Empty(await _station.Send(new GetPumpsQuery(tank)));
    }

    [Fact]
    public async Task Fuel_prices_set_and_change_for_the_current_cycle_and_the_last_closed_cycle_prices_carry_forward()
    {
        var cycle = await _station.CurrentCycleId();
        var petrol = await Petrol();
        var diesel = await _station.Send(new CreateFuelTypeCommand("ديزل"));
        var seededPrice = Assert.Single(await _station.Send(new GetFuelPricesQuery(cycle)));
        Assert.Equal((petrol.Id, 450m), (seededPrice.FuelTypeId, seededPrice.SellPrice));

        // Setting a price where one already exists for that type and cycle returns the existing
        // row's id, so the price is updated in place.
        Assert.Equal(seededPrice.Id, await _station.Send(new SetFuelPriceCommand(petrol.Id, cycle, 500)));
        await _station.Send(new SetFuelPriceCommand(diesel, cycle, 300));
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new SetFuelPriceCommand(diesel, cycle, 0)));
        (string, decimal)[] prices = [("بنزين عادي", 500m), ("ديزل", 300m)];
        Assert.Equal(prices, (await _station.Send(new GetFuelPricesQuery(cycle))).Select(p => (p.FuelTypeName, p.SellPrice)));

        // Closing a cycle and opening a new one gives a new current cycle with no prices of its
        // own. The last closed cycle's prices are what can be carried forward.
        await _station.Send(new CloseCycleCommand(cycle));
        await _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Monthly, Today));
        var next = await _station.CurrentCycleId();
        Assert.NotEqual(cycle, next);
        Assert.Empty(await _station.Send(new GetFuelPricesQuery(next)));
        var carried = await _station.Send(new GetLastClosedCyclePricesQuery(_station.StationId));
        Assert.Equal(prices, carried.Select(p => (p.FuelTypeName, p.SellPrice)));

        // Only diesel is priced in the second cycle, so after it closes the carried list holds
        // that single 350 price; earlier cycles are not merged in.
        await _station.Send(new SetFuelPriceCommand(diesel, next, 350));
        await _station.Send(new CloseCycleCommand(next));
        await _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Monthly, Today));
        Assert.Equal(350m, Assert.Single(await _station.Send(new GetLastClosedCyclePricesQuery(_station.StationId))).SellPrice);
    }

    [Fact]
    public async Task Free_liters_record_update_delete_listed_for_the_cycle()
    {
        var cycle = await _station.CurrentCycleId();
        var petrol = await Petrol();
        var first = await _station.Send(new RecordFreeLitersCommand(petrol.Id, cycle, 20, 9000, "سيارة إسعاف"));
        // A free-liters row with a zero amount is accepted.
        var second = await _station.Send(new RecordFreeLitersCommand(petrol.Id, cycle, 5, 0, "ضيافة"));
        Assert.Equal(2, (await _station.Send(new GetFreeLitersQuery(cycle))).Count);

        await _station.Send(new UpdateFreeLitersCommand(first, petrol.Id, 25, 11250, "سيارة إسعاف"));
        await _station.Send(new DeleteFreeLitersCommand(second));
        Assert.Equal([new FreeLitersDto(first, petrol.Id, "بنزين عادي", 25, 11250, "سيارة إسعاف")],
            await _station.Send(new GetFreeLitersQuery(cycle)));
        // An unknown cycle id lists nothing rather than failing.
        Assert.Empty(await _station.Send(new GetFreeLitersQuery(Guid.NewGuid())));
    }
}
