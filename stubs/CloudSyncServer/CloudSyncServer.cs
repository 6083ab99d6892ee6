// Stands in for the cloud sync server, which is not in this repository. It serves one station (id and
// API key given on the command line): GET health, the token endpoint SyncTokenProvider posts to, and
// POST api/sync/push, which applies the changes with the project's own ChangeApplyService to a
// StationDbContext on a SQLite file.
//   dotnet run --project stubs/CloudSyncServer -- --urls http://127.0.0.1:5080 --StationId <id> --ApiKey <key> --Database cloud.db
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using FuelStation.Infrastructure.Persistence.Tenant;
using FuelStation.Infrastructure.Sync;
using FuelStation.Shared.Sync;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Stubs.CloudSync;

public static class CloudSyncServer
{
    public static async Task Main(string[] args)
    {
        await using var app = Build(args);
        await app.RunAsync();
    }

    /// <summary>The server configured from args: --urls, --StationId, --ApiKey, --Database (SQLite file).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var stationId = Guid.Parse(builder.Configuration["StationId"] ?? throw new ArgumentException("--StationId is required."));
        var apiKey = builder.Configuration["ApiKey"] ?? throw new ArgumentException("--ApiKey is required.");
        var database = builder.Configuration["Database"] ?? "cloud-sync.db";
        builder.Services.AddDbContext<StationDbContext>(o => o.UseSqlite($"Data Source={database}"));
        builder.Services.AddScoped<IChangeApplyService, ChangeApplyService>();

        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<StationDbContext>().Database.EnsureCreated();

        // Issued tokens and their expiry, in memory only.
        var tokens = new ConcurrentDictionary<string, DateTime>();

        app.MapGet("health", () => Results.Ok());

        app.MapPost(SyncTokenProvider.TokenPath, async (HttpRequest http, CancellationToken ct) =>
        {
            var request = await http.ReadFromJsonAsync<TokenRequest>(SyncJson.Http, ct);
            if (request is null || request.StationId != stationId ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.ApiKey ?? ""), Encoding.UTF8.GetBytes(apiKey)))
                return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var expiresAt = tokens[token] = DateTime.UtcNow.AddHours(1);
            return Results.Json(new TokenResponse(token, expiresAt), SyncJson.Http);
        });

        app.MapPost("api/sync/push", async (HttpRequest http, StationDbContext db, IChangeApplyService changes, CancellationToken ct) =>
        {
            var header = http.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
                !tokens.TryGetValue(header["Bearer ".Length..], out var expiresAt) || expiresAt <= DateTime.UtcNow)
                return Results.Unauthorized();
            var request = await http.ReadFromJsonAsync<SyncPushRequest>(SyncJson.Http, ct);
            if (request is null) return Results.BadRequest();
            return Results.Json(await changes.ApplyAsync(db, request.Changes, ct), SyncJson.Http);
        });

        return app;
    }
}
