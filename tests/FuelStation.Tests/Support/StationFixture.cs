/*
 * Starts a real host on a SQLite file in its own temp folder and prepares it so tests can send
 * MediatR requests with a signed-in admin and a valid licence. InitializeAsync must run first. It
 * builds the host from Settings, seeds, sets the current station, starts a trial, updates the
 * licence guard and signs in. Send, Db and SignInAsync each open their own DI scope. The current
 * station, the licence guard and the signed-in user are set on services taken from the root
 * provider, so every later call sees them.
 */
using FuelStation.Application;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Licensing;
using FuelStation.Application.Features.Users;
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure;
using FuelStation.Infrastructure.Identity;
using FuelStation.Infrastructure.Persistence;
using FuelStation.Infrastructure.StationContext;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FuelStation.Tests.Support;

/// <summary>
/// The station program's start sequence (App.OnStartup) on a database in a temp folder:
/// host with AddApplication + AddInfrastructureLocal, seed, current station, trial licence,
/// and the seeded admin signed in the way LoginViewModel signs in.
/// </summary>
public sealed class StationFixture : IAsyncLifetime
{
    public const string AdminEmail = "admin@fuelstation.local";
    public const string AdminPassword = "Fixture#Pass1";

    /// <summary>
    /// The Guid in N format gives each instance its own folder, and so its own database file.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "fuelstation-tests", Guid.NewGuid().ToString("N"));
    public IHost Host { get; private set; } = null!;
    public IServiceProvider Services => Host.Services;
    public Guid StationId { get; private set; }
    public string DatabasePath => Path.Combine(Folder, "fuel.db");

    /// <summary>Extra configuration keys (e.g. CloudSync:*) set before the host is built.</summary>
    public Dictionary<string, string?> Settings { get; } = new();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        // These keys are written into Settings just before the host is built. Keys a caller set
        // earlier are kept unless they use these same names.
        Settings["Database:LocalPath"] = DatabasePath;
        Settings["Plugins:Directory"] = Path.Combine(Folder, "plugins");
        Settings["Plugins:TrustListPath"] = Path.Combine(Folder, "trusted-publishers.json");

        // The full namespace is needed because the Host property hides the Host type inside this
        // class.
        Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(cfg => cfg.AddInMemoryCollection(Settings))
            .ConfigureServices((ctx, services) =>
            {
                services.AddApplication();
                services.AddInfrastructureLocal(ctx.Configuration);
            })
            .ConfigureLogging(logging => logging.ClearProviders())
            .Build();
        await Host.StartAsync();

        using (var scope = Services.CreateScope())
        {
            var sp = scope.ServiceProvider;
            await DbSeeder.SeedAsync(sp.GetRequiredService<AppDbContext>(), sp.GetRequiredService<UserManager<AppUser>>(),
                sp.GetRequiredService<RoleManager<AppRole>>(), sp.GetRequiredService<ILogger<StationFixture>>(), AdminPassword);
            // The station id is read from the first station row after seeding.
            StationId = (await sp.GetRequiredService<AppDbContext>().Stations.FirstAsync()).Id;
        }
        // This must follow seeding, since the station id only exists after it.
        Services.GetRequiredService<LocalStationContext>().Initialize(StationId);

        await Send(new InitializeTrialCommand(StationId));
        var license = await Send(new GetLicenseStatusQuery(StationId));
        // A missing licence status counts as invalid.
        Services.GetRequiredService<ILicenseGuardState>().Update(license is not null && license.IsValid);

        // If the admin cannot sign in, setup fails here rather than in the first test.
        Assert.True(await SignInAsync(AdminEmail, AdminPassword));
    }

    /// <summary>Sends a request in its own scope, as each ViewModel does.</summary>
    public async Task<T> Send<T>(IRequest<T> request)
    {
        // A new scope per request gives each handler fresh scoped services, including its own
        // AppDbContext, so tracked entities do not carry over between calls.
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    public async Task Send(IRequest request)
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    /// <summary>The station's open cycle, as the screens get it from ICurrentCycleService.</summary>
    public Task<Guid> CurrentCycleId() => Services.GetRequiredService<ICurrentCycleService>().GetCurrentCycleIdAsync();

    /// <summary>Runs <paramref name="work"/> on a fresh AppDbContext.</summary>
    public async Task<T> Db<T>(Func<AppDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>LoginViewModel's sign-in: find, active, not locked out, password, permissions, SignIn.</summary>
    public async Task<bool> SignInAsync(string userName, string password)
    {
        using var scope = Services.CreateScope();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var user = await userManager.FindByNameAsync(userName);
        // Lockout is checked before the password, so a locked-out user is refused even with the
        // right password and no further failure is counted.
        if (user is null || !user.IsActive || await userManager.IsLockedOutAsync(user)) return false;
        if (!await userManager.CheckPasswordAsync(user, password))
        {
            // Each wrong password raises the stored failed count, which Identity's lockout relies
            // on.
            await userManager.AccessFailedAsync(user);
            return false;
        }
        // A correct password resets the failed count to zero.
        await userManager.ResetAccessFailedCountAsync(user);
        var permissions = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new GetUserPermissionCodesQuery(user.Id));
        // Resolved from the root provider, so the signed-in state outlives this scope and replaces
        // any earlier user.
        Services.GetRequiredService<CurrentUserService>().SignIn(user.Id, user.FullName, permissions);
        return true;
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        // Clearing the pools releases pooled SQLite connections on the database file before the
        // folder is deleted. An IOException just leaves the folder behind.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
