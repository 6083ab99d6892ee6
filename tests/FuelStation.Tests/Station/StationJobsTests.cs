/*
 * Each test starts a fresh StationFixture. The first test saves open hours, location, fuel
 * availability and an auto-off time through commands, reads them back, then clears them with
 * nulls. The second test records a purchase, two pump sessions and free litres. It then runs the
 * dashboard's sums directly on an AppDbContext and compares purchased minus distributed with the
 * tank stock from GetTanksQuery.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.FreeLiters;
using FuelStation.Application.Features.Fuel.FuelPurchases;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Fuel.PumpReadings;
using FuelStation.Application.Features.Fuel.Pumps;
using FuelStation.Application.Features.Fuel.Tanks;
using FuelStation.Application.Features.Stations.StationStatus;
using FuelStation.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Tests.Station;

public class StationJobsTests : IAsyncLifetime
{
    private readonly StationFixture _station = new();
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public Task InitializeAsync() => _station.InitializeAsync();
    public Task DisposeAsync() => _station.DisposeAsync();

    [Fact]
    public async Task Station_status_reads_and_saves_open_hours_location_and_fuel_availability()
    {
        var status = await _station.Send(new GetStationStatusQuery(_station.StationId));
        Assert.True(status.IsOpen);
        var petrol = Assert.Single(status.FuelAvailability);
        // The seeded default is one fuel type, available, with no auto-off time.
        Assert.Equal(("بنزين عادي", true, (TimeOnly?)null), (petrol.FuelTypeName, petrol.IsAvailable, petrol.AutoUnavailableTime));

        // The arguments are IsOpen false, hours 07:00 to 23:30, then latitude and longitude.
        await _station.Send(new UpdateStationStatusCommand(_station.StationId, false, new(7, 0), new(23, 30), 33.31, 44.36));
        await _station.Send(new SetFuelAvailabilityCommand(_station.StationId, petrol.FuelTypeId, false));
        await _station.Send(new SetFuelAutoOffTimeCommand(_station.StationId, petrol.FuelTypeId, new(21, 0)));
        status = await _station.Send(new GetStationStatusQuery(_station.StationId));
        Assert.Equal((false, new TimeOnly(7, 0), new TimeOnly(23, 30), 33.31, 44.36),
            (status.IsOpen, status.OpeningTime!.Value, status.ClosingTime!.Value, status.Latitude!.Value, status.Longitude!.Value));
        Assert.Equal(new FuelAvailabilityDto(petrol.FuelTypeId, "بنزين عادي", false, new(21, 0)), Assert.Single(status.FuelAvailability));

        // A null auto-off time clears it, and the nulls in the status command clear the hours and
        // location.
        await _station.Send(new SetFuelAutoOffTimeCommand(_station.StationId, petrol.FuelTypeId, null));
        await _station.Send(new UpdateStationStatusCommand(_station.StationId, true, null, null, null, null));
        status = await _station.Send(new GetStationStatusQuery(_station.StationId));
        Assert.Equal((true, (TimeOnly?)null, (double?)null), (status.IsOpen, status.OpeningTime, status.Latitude));
        Assert.Null(status.FuelAvailability[0].AutoUnavailableTime);
    }

    [Fact]
    public async Task Dashboard_reads_the_current_cycle_and_each_tanks_stock()
    {
        var cycleId = await _station.CurrentCycleId();
        var petrol = (await _station.Send(new GetFuelTypesQuery())).Single();
        var tank = (await _station.Send(new GetTanksQuery(_station.StationId))).Single();
        var pumps = await _station.Send(new GetPumpsQuery(tank.Id));
        // 1,000 litres are bought and 990 received; only the received quantity enters the
        // purchased sum.
        await _station.Send(new AddFuelPurchaseCommand(petrol.Id, tank.Id, 1000, 400, Today, cycleId, 990));
        await _station.Send(new RecordOpeningReadingCommand(pumps[0].Id, cycleId, 100, Today));
        await _station.Send(new RecordClosingReadingCommand(pumps[0].Id, cycleId, 400, Today));
        // The second pump gets an opening reading but no closing one, so the Closing > 0 filter
        // leaves it out of distributed.
        await _station.Send(new RecordOpeningReadingCommand(pumps[1].Id, cycleId, 1300, Today));
        await _station.Send(new RecordFreeLitersCommand(petrol.Id, cycleId, 20));

        // DashboardViewModel.LoadAsync's reads, one fuel type.
        var (start, capacity, purchased, distributed, free) = await _station.Db(async db =>
        {
            var cycle = await db.AccountingCycles.FirstOrDefaultAsync(c => c.Id == cycleId);
            var t = await db.Tanks.FirstOrDefaultAsync(t => t.StationId == _station.StationId && t.FuelTypeId == petrol.Id);
            var purchased = await db.FuelPurchases.Where(p => p.Tank.StationId == _station.StationId && p.FuelTypeId == petrol.Id)
                .SumAsync(p => (decimal?)p.ReceivedQty) ?? 0;
            var distributed = await db.PumpReadings.Where(r => r.Pump.Tank.StationId == _station.StationId
                    && r.Pump.Tank.FuelTypeId == petrol.Id && r.Closing > 0)
                .SumAsync(r => (decimal?)(r.Closing - r.Opening)) ?? 0;
            // Free litres are filtered by fuel type only.
            var free = await db.FreeLiters.Where(f => f.FuelTypeId == petrol.Id).SumAsync(f => (decimal?)f.Liters) ?? 0;
            return (cycle?.StartDate, t?.Capacity, purchased, distributed, free);
        });
        // 100,000 is the seeded tank's capacity, and distributed 300 = 400 − 100.
        Assert.Equal((Today, 100000m, 990m, 300m, 20m), (start!.Value, capacity!.Value, purchased, distributed, free));
        // Stock is 990 − 300 = 690; the 20 free litres are not taken off it.
        Assert.Equal(purchased - distributed, (await _station.Send(new GetTanksQuery(_station.StationId))).Single().Stock);
    }
}
