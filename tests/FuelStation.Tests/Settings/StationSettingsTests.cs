/*
 * Reads the seeded station settings, changes them, then toggles DeductAdvancesFromProfit and reads
 * the open cycle's preview after each change. This shows whether an unsettled 4,000 employee
 * advance is counted. All steps share the class fixture's database, so the employee, the advance
 * and the changed settings stay for any later test in the class.
 */
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Accounting.Employees;
using FuelStation.Application.Features.Accounting.Financials;
using FuelStation.Application.Features.Settings;
using FuelStation.Domain.Enums;
using FuelStation.Tests.Support;

namespace FuelStation.Tests.Settings;

/// <summary>SettingsViewModel's station settings, and deduct-advances as the cycle preview reads it.</summary>
public class StationSettingsTests : IClassFixture<StationFixture>
{
    private readonly StationFixture _station;
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public StationSettingsTests(StationFixture station) => _station = station;

    [Fact]
    public async Task Settings_are_read_and_updated_and_deduct_advances_counts_an_unsettled_advance_in_the_preview()
    {
        var before = (await _station.Send(new GetStationSettingQuery(_station.StationId)))!;
        // These are the seeded defaults, with deduction switched on.
        Assert.Equal(("محطة الوقود الرئيسية", "IQD", CycleType.Monthly, true), (before.Name, before.Currency, before.CycleType, before.DeductAdvancesFromProfit));

        var cycleId = (await _station.Send(new GetCyclesQuery(_station.StationId))).First(c => c.Status == CycleStatus.Open).Id;
        var employee = await _station.Send(new AddEmployeeCommand("كريم", "عامل", 100000, Today));
        var advanceId = await _station.Send(new AddEmployeeAdvanceCommand(employee, 4000, Today));

        await _station.Send(new UpdateStationSettingsCommand(_station.StationId, "محطة النور", "USD", CycleType.Daily, false));
        var after = (await _station.Send(new GetStationSettingQuery(_station.StationId)))!;
        Assert.Equal(("محطة النور", "USD", CycleType.Daily, false), (after.Name, after.Currency, after.CycleType, after.DeductAdvancesFromProfit));
        // With deduction off, the preview shows no advances even though one is still unsettled.
        Assert.Equal(0m, (await _station.Send(new GetCyclePreviewQuery(cycleId))).Advances);

        await _station.Send(new UpdateStationSettingsCommand(_station.StationId, "محطة النور", "USD", CycleType.Daily, true));
        var preview = await _station.Send(new GetCyclePreviewQuery(cycleId));
        // The cycle has no sales, so net profit is zero minus the 4,000 advance.
        Assert.Equal((4000m, -4000m), (preview.Advances, preview.NetProfit));
        await _station.Send(new SettleAdvanceCommand(advanceId));
        // Once the advance is settled, it leaves the preview even with deduction on.
        Assert.Equal(0m, (await _station.Send(new GetCyclePreviewQuery(cycleId))).Advances);
    }
}
