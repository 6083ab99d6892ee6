/*
 * Walks one station's cycle list through its rules. A second cycle cannot open while one is open,
 * and an open cycle's start date may move back but not into the future. After a close, a new cycle
 * cannot start before that close, and the closed cycle's start date cannot be edited.
 */
using FluentValidation;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Domain.Enums;
using FuelStation.Tests.Support;

namespace FuelStation.Tests.Accounting;

/// <summary>CyclesViewModel: list, open a new cycle, change the open cycle's start date.</summary>
public class CyclesTests : IAsyncLifetime
{
    private readonly StationFixture _station = new();
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public Task InitializeAsync() => _station.InitializeAsync();
    public Task DisposeAsync() => _station.DisposeAsync();

    private async Task<CycleDto?> OpenCycle() =>
        (await _station.Send(new GetCyclesQuery(_station.StationId))).FirstOrDefault(c => c.Status == CycleStatus.Open);

    [Fact]
    public async Task Cycles_list_open_new_only_when_none_is_open_and_start_date_edits_keep_to_the_past_and_after_the_last_close()
    {
        var first = (await OpenCycle())!;
        await Assert.ThrowsAsync<ValidationException>(() =>
            _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Daily, Today)));

        await _station.Send(new UpdateCycleStartDateCommand(first.Id, Today.AddDays(-5)));
        Assert.Equal(Today.AddDays(-5), (await OpenCycle())!.StartDate);
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new UpdateCycleStartDateCommand(first.Id, Today.AddDays(1))));

        await _station.Send(new CloseCycleCommand(first.Id));
        Assert.Null(await OpenCycle());
        await _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Daily, Today));

        var cycles = await _station.Send(new GetCyclesQuery(_station.StationId));
        Assert.Equal(2, cycles.Count);
        // The list is expected newest first, so the new open cycle is at index 0 and the closed
        // one, ended Today, is at index 1.
        var second = cycles[0];
        Assert.Equal((CycleType.Daily, CycleStatus.Open, "مفتوحة"), (second.Type, second.Status, second.StatusLabel));
        Assert.Equal((CycleStatus.Closed, Today, "مغلقة"), (cycles[1].Status, cycles[1].EndDate, cycles[1].StatusLabel));
        // Yesterday falls before the first cycle's close on Today, so it is refused. The next
        // line's edit to the closed cycle is refused even though Today is not in the future.
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new UpdateCycleStartDateCommand(second.Id, Today.AddDays(-1))));
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new UpdateCycleStartDateCommand(first.Id, Today)));
    }
}
