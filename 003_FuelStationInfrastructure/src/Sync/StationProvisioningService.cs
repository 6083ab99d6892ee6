using System.Security.Cryptography;
using FuelStation.Domain.Entities;
using FuelStation.Infrastructure.Persistence.Master;
using FuelStation.Infrastructure.Persistence.Tenant;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// تزويد محطة فرعية في السحابة: تسجيلها في القاعدة الرئيسية، إنشاء قاعدة بياناتها على خادم
/// القاعدة الرئيسية نفسه، حفظ سلسلة اتصالها مشفّرة، وإصدار مفتاح API يُعاد مرة واحدة ويُحفظ ببصمته فقط.
/// </summary>
public sealed class StationProvisioningService(
    MasterDbContext master,
    IDataProtectionProvider dataProtectionProvider,
    IConfiguration configuration) : IStationProvisioningService
{
    public async Task<StationProvisionResult> ProvisionAsync(Guid stationId, string name, string? code, CancellationToken ct = default)
    {
        if (await master.StationTenants.AnyAsync(t => t.Id == stationId, ct))
            throw new InvalidOperationException($"المحطة {stationId} مُزوَّدة مسبقاً.");

        // With no code given, the first 8 hex digits of the station id are used, upper-cased. For
        // example, 3f2a9c10-... gives code "3F2A9C10" and database FuelStation_3F2A9C10. A given
        // code is only trimmed.
        code = string.IsNullOrWhiteSpace(code) ? stationId.ToString("N")[..8].ToUpperInvariant() : code.Trim();
        // This keeps the master's server and credentials and changes only the database name.
        var builder = new SqlConnectionStringBuilder(configuration.GetConnectionString("MasterDb"))
        {
            InitialCatalog = $"FuelStation_{code}"
        };

        // EnsureCreated creates the station database and its schema on the master's server.
        await using (var station = new StationDbContext(new DbContextOptionsBuilder<StationDbContext>()
                         .UseSqlServer(builder.ConnectionString).Options))
        {
            // If a database of that name already exists, EnsureCreated leaves it as it is and
            // creates no tables.
            await station.Database.EnsureCreatedAsync(ct);
        }

        var now = DateTime.UtcNow;
        // The plain key leaves only in the result. Only its hash is stored, so a lost key can only
        // be replaced by rotation.
        var apiKey = NewApiKey();
        master.StationTenants.Add(new StationTenant { Id = stationId, Name = name, Code = code, ProvisionedAt = now, CreatedAt = now, UpdatedAt = now });
        // The protector purpose must match the one StationDbContextFactory unprotects with, or the
        // stored string cannot be read back.
        master.StationConnectionStrings.Add(new StationConnectionString
        {
            StationTenantId = stationId,
            Server = builder.DataSource,
            Database = builder.InitialCatalog,
            EncryptedConnectionString = dataProtectionProvider.CreateProtector(StationDbContextFactory.ProtectorPurpose).Protect(builder.ConnectionString),
            IsActive = true,
            CreatedAt = now,
            UpdatedAt = now
        });
        master.StationApiCredentials.Add(new StationApiCredential
        {
            StationTenantId = stationId, ApiKeyHash = StationCredentialService.HashApiKey(apiKey), CreatedAt = now, UpdatedAt = now
        });
        // The tenant, its connection string and its credential are saved together in one
        // SaveChanges.
        await master.SaveChangesAsync(ct);

        return new StationProvisionResult(stationId, name, code, apiKey, builder.DataSource, builder.InitialCatalog);
    }

    /// <summary>
    /// Rotation replaces the stored hash, so the previous key stops matching. A station that has no
    /// credential gets one.
    /// </summary>
    public async Task<StationKeyRotationResult> RotateApiKeyAsync(Guid stationId, CancellationToken ct = default)
    {
        if (!await master.StationTenants.AnyAsync(t => t.Id == stationId, ct))
            throw new KeyNotFoundException($"المحطة {stationId} غير موجودة.");

        var now = DateTime.UtcNow;
        var apiKey = NewApiKey();
        var credential = await master.StationApiCredentials.FirstOrDefaultAsync(c => c.StationTenantId == stationId, ct);
        if (credential is null)
        {
            credential = new StationApiCredential { StationTenantId = stationId, CreatedAt = now };
            master.StationApiCredentials.Add(credential);
        }
        credential.ApiKeyHash = StationCredentialService.HashApiKey(apiKey);
        credential.RotatedAt = credential.UpdatedAt = now;
        await master.SaveChangesAsync(ct);

        return new StationKeyRotationResult(stationId, apiKey);
    }

    public async Task DeprovisionAsync(Guid stationId, bool dropDatabase, CancellationToken ct = default)
    {
        var tenant = await master.StationTenants.FirstOrDefaultAsync(t => t.Id == stationId, ct)
            ?? throw new KeyNotFoundException($"المحطة {stationId} غير موجودة.");

        // Each mapped database is dropped with its own decrypted connection string. If a drop
        // throws, the master rows are left untouched.
        if (dropDatabase)
        {
            var protector = dataProtectionProvider.CreateProtector(StationDbContextFactory.ProtectorPurpose);
            foreach (var mapping in await master.StationConnectionStrings.Where(c => c.StationTenantId == stationId).ToListAsync(ct))
            {
                await using var station = new StationDbContext(new DbContextOptionsBuilder<StationDbContext>()
                    .UseSqlServer(protector.Unprotect(mapping.EncryptedConnectionString)).Options);
                await station.Database.EnsureDeletedAsync(ct);
            }
        }

        // Credentials are removed explicitly here; they are not left to the cascade.
        master.StationApiCredentials.RemoveRange(master.StationApiCredentials.Where(c => c.StationTenantId == stationId));
        // Connection strings and the licence record go with the tenant (cascade).
        master.StationTenants.Remove(tenant);
        await master.SaveChangesAsync(ct);
    }

    /// <summary>
    /// 32 random bytes make 44 Base64 characters. Dropping the single '=' leaves 43, and '+' and
    /// '/' are swapped for URL-safe '-' and '_'.
    /// </summary>
    private static string NewApiKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
