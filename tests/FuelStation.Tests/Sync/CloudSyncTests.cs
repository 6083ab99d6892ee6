/*
 * Tests the station's change-log push against CloudSyncServer running in-process on a loopback
 * port, then tests the server-side pieces on their own. Each push test builds a StationFixture
 * with CloudSync settings and starts the server with the station's id and ApiKey. It runs one push
 * by hand and checks the pending count, the sync status and what reached the server's SQLite file.
 * The last two tests apply change items directly to an in-memory StationDbContext, and rotate and
 * verify API keys on an in-memory MasterDbContext.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Accounting.Financials;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using FuelStation.Infrastructure.Persistence.Master;
using FuelStation.Infrastructure.Persistence.Tenant;
using FuelStation.Infrastructure.Sync;
using FuelStation.Shared.Sync;
using FuelStation.Stubs.CloudSync;
using FuelStation.Tests.Support;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Tests.Sync;

/// <summary>
/// The station's push against the cloud stand-in hosted in-process on 127.0.0.1. The agent is left
/// disabled with a long interval, so only the test runs push cycles.
/// </summary>
public class CloudSyncTests
{
    /// <summary>
    /// This is the key the server is started with; a station gets either this value or a different
    /// one through its settings.
    /// </summary>
    private const string ApiKey = "station-api-key";

    [Fact]
    public async Task Push_lands_a_new_fuel_type_and_expense_in_the_cloud_and_an_unreachable_server_leaves_rows_pending()
    {
        var url = FreeLoopbackUrl();
        var station = await Station(url, ApiKey);
        var cloudDb = Path.Combine(station.Folder, "cloud.db");
        // Nullable so the finally block can tell whether the server has already been disposed.
        WebApplication? cloud = await StartCloud(url, station.StationId, cloudDb);
        try
        {
            var fuelTypeId = await station.Send(new CreateFuelTypeCommand("كيروسين"));
            var cycleId = await station.Db(db => db.AccountingCycles.Select(c => c.Id).SingleAsync());
            var categoryId = await station.Db(db => db.ExpenseCategories.Select(c => c.Id).FirstAsync());
            var expenseId = await station.Send(new AddExpenseCommand(cycleId, categoryId, 150m, DateOnly.FromDateTime(DateTime.Today)));
            // The new fuel type and the new expense must each have logged a Pending change before
            // any push runs.
            Assert.Equal(2, await station.Db(db => db.ChangeLogs.CountAsync(c =>
                (c.EntityId == fuelTypeId || c.EntityId == expenseId) && c.SyncStatus == SyncStatus.Pending)));

            var push = station.Services.GetRequiredService<ISyncPushService>();
            // The count is captured before the push so it can be compared with the synced count
            // the status reports.
            var pending = await push.GetPendingCountAsync();
            await push.RunOnceAsync(CancellationToken.None);

            Assert.Equal(0, await push.GetPendingCountAsync());
            var status = station.Services.GetRequiredService<ISyncStatusService>().Current;
            Assert.Equal(SyncOutcome.Success, status.LastOutcome);
            Assert.Equal(pending, status.LastSyncedCount);
            // The server's database file is opened directly to see what the push stored.
            await using (var cloudData = new StationDbContext(new DbContextOptionsBuilder<StationDbContext>().UseSqlite($"Data Source={cloudDb}").Options))
            {
                Assert.Equal("كيروسين", (await cloudData.FuelTypes.SingleAsync(f => f.Id == fuelTypeId)).Name);
                Assert.Equal(150m, (await cloudData.Expenses.SingleAsync(e => e.Id == expenseId)).Amount);
            }

            // Stopping the server makes the next push fail to connect.
            await cloud.DisposeAsync();
            cloud = null;
            await station.Send(new AddExpenseCommand(cycleId, categoryId, 20m, DateOnly.FromDateTime(DateTime.Today)));
            await push.RunOnceAsync(CancellationToken.None);
            // Only the new 20 expense's row is not Synced. It stays Pending, with its retry count
            // raised to 1.
            var row = await station.Db(db => db.ChangeLogs.SingleAsync(c => c.SyncStatus != SyncStatus.Synced));
            Assert.Equal((SyncStatus.Pending, 1), (row.SyncStatus, row.RetryCount));
            Assert.Equal(SyncOutcome.Failed, station.Services.GetRequiredService<ISyncStatusService>().Current.LastOutcome);
        }
        finally
        {
            if (cloud is not null) await cloud.DisposeAsync();
            await station.DisposeAsync();
        }
    }

    [Fact]
    public async Task A_wrong_api_key_or_missing_settings_leave_the_rows_pending_and_say_why()
    {
        var url = FreeLoopbackUrl();
        // The station sends a key that differs from ApiKey, so the push fails.
        var station = await Station(url, "wrong-key");
        var cloud = await StartCloud(url, station.StationId, Path.Combine(station.Folder, "cloud.db"));
        try
        {
            await AssertPushLeavesRowsPending(station, SyncOutcome.Failed);
        }
        finally
        {
            await cloud.DisposeAsync();
            await station.DisposeAsync();
        }

        // With neither a base URL nor a key set, the push reports NotConfigured.
        var unconfigured = await Station(null, null);
        try
        {
            await AssertPushLeavesRowsPending(unconfigured, SyncOutcome.NotConfigured);
        }
        finally
        {
            await unconfigured.DisposeAsync();
        }
    }

    [Fact]
    public async Task Change_apply_skips_a_repeat_keeps_the_newer_update_and_applies_a_delete()
    {
        // The in-memory database lasts only while this connection stays open. Every
        // StationDbContext built from these options reuses it, so data persists between Apply
        // calls.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var options = new DbContextOptionsBuilder<StationDbContext>().UseSqlite(connection).Options;
        await using (var db = new StationDbContext(options)) db.Database.EnsureCreated();
        async Task<SyncPushResult> Apply(params ChangeLogPushItem[] changes)
        {
            await using var db = new StationDbContext(options);
            return await new ChangeApplyService().ApplyAsync(db, changes);
        }
        var id = Guid.NewGuid();
        var t0 = DateTime.UtcNow;
        // Every change targets the same fuel type id. The payload is the fuel type serialized with
        // UpdatedAt set to the change time, or null for a delete.
        ChangeLogPushItem Change(long seq, string op, string? name, DateTime at) => new(Guid.NewGuid(), seq, nameof(FuelType), id, op,
            name is null ? null : JsonSerializer.Serialize(new FuelType { Id = id, Name = name, CreatedAt = t0, UpdatedAt = at }, SyncJson.Options), at);

        var insert = Change(1, "Insert", "بنزين", t0);
        Assert.Equal([insert.Id], (await Apply(insert)).AppliedIds);
        // Sending a change with the same id again reports it as skipped rather than applied.
        var repeat = await Apply(insert);
        Assert.Empty(repeat.AppliedIds);
        Assert.Equal([insert.Id], repeat.SkippedIds);

        // Seq 3 comes after seq 2 but carries an older time (t0 + 1 min against t0 + 2 min), so
        // the stored name stays the newer one.
        await Apply(Change(2, "Update", "بنزين 95", t0.AddMinutes(2)), Change(3, "Update", "بنزين قديم", t0.AddMinutes(1)));
        await using (var db = new StationDbContext(options))
            Assert.Equal("بنزين 95", (await db.FuelTypes.SingleAsync()).Name);

        var delete = Change(4, "Delete", null, t0.AddMinutes(3));
        Assert.Equal([delete.Id], (await Apply(delete)).AppliedIds);
        await using (var db = new StationDbContext(options))
            Assert.False(await db.FuelTypes.AnyAsync());
    }

    [Fact]
    public async Task Api_key_verifies_only_as_last_rotated_for_its_station()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        await using var master = new MasterDbContext(new DbContextOptionsBuilder<MasterDbContext>().UseSqlite(connection).Options);
        master.Database.EnsureCreated();
        var stationId = Guid.NewGuid();
        master.StationTenants.Add(new StationTenant { Id = stationId, Name = "محطة الشمال", Code = "N1", ProvisionedAt = DateTime.UtcNow });
        await master.SaveChangesAsync();
        // The ephemeral provider keeps data-protection keys in memory only, and the configuration
        // is empty.
        var provisioning = new StationProvisioningService(master, new EphemeralDataProtectionProvider(), new ConfigurationBuilder().Build());
        var credentials = new StationCredentialService(master);

        var first = await provisioning.RotateApiKeyAsync(stationId);
        Assert.True(await credentials.VerifyAsync(stationId, first.ApiKey));
        Assert.False(await credentials.VerifyAsync(stationId, first.ApiKey + "x"));
        // A valid key checked against a different station id does not verify.
        Assert.False(await credentials.VerifyAsync(Guid.NewGuid(), first.ApiKey));

        var second = await provisioning.RotateApiKeyAsync(stationId);
        Assert.True(await credentials.VerifyAsync(stationId, second.ApiKey));
        // After a second rotation, only the newest key verifies.
        Assert.False(await credentials.VerifyAsync(stationId, first.ApiKey));
    }

    private static async Task AssertPushLeavesRowsPending(StationFixture station, SyncOutcome outcome)
    {
        var push = station.Services.GetRequiredService<ISyncPushService>();
        var pending = await push.GetPendingCountAsync();
        // The fixture's setup alone must leave rows pending, or the assertions below would prove
        // nothing.
        Assert.True(pending > 0);
        await push.RunOnceAsync(CancellationToken.None);
        Assert.Equal(pending, await push.GetPendingCountAsync());
        // No change-log row may have moved out of Pending.
        Assert.Equal(0, await station.Db(db => db.ChangeLogs.CountAsync(c => c.SyncStatus != SyncStatus.Pending)));
        Assert.Equal(outcome, station.Services.GetRequiredService<ISyncStatusService>().Current.LastOutcome);
    }

    private static async Task<StationFixture> Station(string? baseUrl, string? apiKey)
    {
        var station = new StationFixture();
        // Set before InitializeAsync because the host reads its configuration when it is built.
        station.Settings["CloudSync:Enabled"] = "false";
        station.Settings["CloudSync:IntervalSeconds"] = "3600";
        if (baseUrl is not null) station.Settings["CloudSync:BaseUrl"] = baseUrl;
        if (apiKey is not null) station.Settings["CloudSync:ApiKey"] = apiKey;
        await station.InitializeAsync();
        return station;
    }

    /// <summary>The server needs the station's id, known only after seeding; the port is reserved before.</summary>
    private static string FreeLoopbackUrl()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped at once so the server can
        // bind that port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    private static async Task<WebApplication> StartCloud(string url, Guid stationId, string database)
    {
        // The server gets the ApiKey constant and the station's id, and its logging is limited to
        // warnings.
        var app = CloudSyncServer.Build(["--urls", url, "--StationId", stationId.ToString(), "--ApiKey", ApiKey,
            "--Database", database, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return app;
    }
}
