/*
 * Each test gets its own StationFixture and checks what the start sequence leaves behind. It
 * covers the single open cycle, the admin role's permissions, the trial licence and the signed-in
 * admin, and lockout after repeated wrong passwords. It also checks what the request pipeline
 * refuses: a second open cycle, a command while the licence guard is off, and a command the
 * partner-viewer role lacks the permission for. The fuel auto-off job is run by hand at chosen
 * times.
 */
using FluentValidation;
using FuelStation.Application.Common.Exceptions;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Licensing;
using FuelStation.Application.Features.Stations.StationStatus;
using FuelStation.Domain.Enums;
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure.Persistence;
using FuelStation.Infrastructure.Scheduling;
using FuelStation.Tests.Support;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FuelStation.Tests.Startup;

/// <summary>Each test gets a fresh database: some of them lock the admin or the licence.</summary>
public class StartSequenceTests : IAsyncLifetime
{
    private readonly StationFixture _station = new();

    public Task InitializeAsync() => _station.InitializeAsync();
    public Task DisposeAsync() => _station.DisposeAsync();

    [Fact]
    public async Task Fresh_database_gets_a_station_with_an_open_cycle_full_admin_rights_and_a_trial_and_the_fifth_wrong_password_locks()
    {
        var cycles = await _station.Db(db => db.AccountingCycles.ToListAsync());
        Assert.Equal(_station.StationId, Assert.Single(cycles).StationId);
        Assert.Equal(CycleStatus.Open, cycles[0].Status);

        var adminCodes = await _station.Db(db => db.RolePermissions
            .Where(rp => rp.Role.Name == DbSeeder.RoleSaasAdmin).Select(rp => rp.Permission.Code).ToListAsync());
        // The count is 27 distinct codes, and both lists match exactly once sorted, so the admin
        // role holds each default permission and no other.
        Assert.Equal(27, adminCodes.Distinct().Count());
        Assert.Equal(DbSeeder.DefaultPermissions.Select(p => p.Code).Order(), adminCodes.Order());

        Assert.True(_station.Services.GetRequiredService<ILicenseGuardState>().IsValid);
        Assert.True((await _station.Send(new GetLicenseStatusQuery(_station.StationId)))!.IsTrialActive);
        var user = _station.Services.GetRequiredService<ICurrentUserService>();
        Assert.True(user.IsAuthenticated);
        Assert.True(user.HasPermission("Cycle.Close"));

        // A wrong password goes through AccessFailedAsync in SignInAsync, raising the stored count
        // to 1.
        Assert.False(await _station.SignInAsync(StationFixture.AdminEmail, "wrong"));
        Assert.Equal(1, await AccessFailedCount());
        // Four more failures make five. After that the correct password is refused too, because
        // SignInAsync checks lockout before the password.
        for (var i = 0; i < 4; i++) await _station.SignInAsync(StationFixture.AdminEmail, "wrong");
        Assert.False(await _station.SignInAsync(StationFixture.AdminEmail, StationFixture.AdminPassword));
    }

    private Task<int> AccessFailedCount() =>
        _station.Db(db => db.Users.Where(u => u.Email == StationFixture.AdminEmail).Select(u => u.AccessFailedCount).SingleAsync());

    [Fact]
    public async Task Pipeline_refuses_missing_permission_expired_licence_and_a_second_open_cycle()
    {
        // The seeded cycle is still open, so a second one fails validation even for the admin.
        await Assert.ThrowsAsync<ValidationException>(() =>
            _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Monthly, DateOnly.FromDateTime(DateTime.Today))));

        var guard = _station.Services.GetRequiredService<ILicenseGuardState>();
        // With the guard false the pipeline rejects this command, yet the query right after still
        // returns the one cycle.
        guard.Update(false);
        await Assert.ThrowsAsync<LicenseExpiredException>(() => _station.Send(new CreateFuelTypeCommand("ديزل")));
        Assert.Single(await _station.Send(new GetCyclesQuery(_station.StationId)));
        // The trial command is sent while the guard is still false and goes through, before the
        // guard is turned back on.
        await _station.Send(new InitializeTrialCommand(_station.StationId));
        guard.Update(true);

        // The scope only creates the user; the partner gets just the partner-viewer role.
        using (var scope = _station.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            var partner = new AppUser { UserName = "partner", Email = "partner@fuelstation.local", FullName = "شريك" };
            Assert.True((await users.CreateAsync(partner, "Partner#Pass1")).Succeeded);
            await users.AddToRoleAsync(partner, DbSeeder.RolePartnerViewer);
        }
        // Signing in replaces the admin as the current user for every later request.
        Assert.True(await _station.SignInAsync("partner", "Partner#Pass1"));
        var refused = await Assert.ThrowsAsync<ForbiddenException>(() =>
            _station.Send(new OpenNewCycleCommand(_station.StationId, CycleType.Monthly, DateOnly.FromDateTime(DateTime.Today))));
        // The refusal message names the missing permission code.
        Assert.Contains("Cycle.Manage", refused.Message);
    }

    [Fact]
    public async Task Fuel_auto_off_switches_a_passed_fuel_off_once_a_day()
    {
        var fuelTypeId = await _station.Db(db => db.FuelTypes.Select(f => f.Id).FirstAsync());
        await _station.Send(new SetFuelAutoOffTimeCommand(_station.StationId, fuelTypeId, new TimeOnly(8, 0)));
        // The job is taken from the host's hosted services and driven through RunOnceAsync at
        // explicit times, so the outcome does not depend on the clock.
        var job = _station.Services.GetServices<IHostedService>().OfType<FuelAutoOffHostedService>().Single();
        var today = DateTime.Today;

        // 07:00 is before the 08:00 cut-off, so nothing is switched off.
        Assert.Equal(0, await job.RunOnceAsync(today.AddHours(7)));
        // 09:00 is past the cut-off, so one fuel is switched off and today is recorded as its last
        // auto-disabled date.
        Assert.Equal(1, await job.RunOnceAsync(today.AddHours(9)));
        var row = await _station.Db(db => db.FuelAvailabilities.SingleAsync());
        Assert.False(row.IsAvailable);
        Assert.Equal(DateOnly.FromDateTime(today), row.LastAutoDisabledDate);

        await _station.Send(new SetFuelAvailabilityCommand(_station.StationId, fuelTypeId, true));
        // After the fuel is turned back on by hand, the 10:00 run leaves it on because the job has
        // already acted today.
        Assert.Equal(0, await job.RunOnceAsync(today.AddHours(10)));
        Assert.True((await _station.Db(db => db.FuelAvailabilities.SingleAsync())).IsAvailable);
    }
}
