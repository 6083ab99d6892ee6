using System.Collections.Concurrent;
using FuelStation.Infrastructure.Persistence.Master;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Persistence.Tenant;

/// <summary>
/// Resolves a <see cref="StationDbContext"/> at request time from the
/// station-to-connection-string mapping in the master DB.
/// The stored connection string is decrypted with Data Protection; the schema
/// upgrade check runs once per station for the lifetime of the process.
/// </summary>
public sealed class StationDbContextFactory : IStationDbContextFactory
{
    /// <summary>
    /// This purpose string is part of the Data Protection key derivation. Changing it makes every
    /// stored EncryptedConnectionString fail to Unprotect.
    /// </summary>
    internal const string ProtectorPurpose = "FuelStation.StationConnectionString";

    private readonly MasterDbContext _master;
    private readonly IDataProtectionProvider _dataProtectionProvider;

    public StationDbContextFactory(MasterDbContext master,
        IDataProtectionProvider dataProtectionProvider)
    {
        _master = master;
        _dataProtectionProvider = dataProtectionProvider;
    }

    public async Task<StationDbContext> CreateAsync(Guid stationId, CancellationToken ct = default)
    {
        // A station may hold several mappings. Only active ones count, and the newest CreatedAt
        // wins, so adding a new active row switches the station over without deleting the old one.
        var mapping = await _master.StationConnectionStrings
            .Where(c => c.StationTenantId == stationId && c.IsActive)
            .OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync(ct);

        // If no active mapping exists, the call fails here before any connection is attempted.
        if (mapping is null)
            throw new InvalidOperationException($"لا توجد سلسلة اتصال سحابية نشطة للمحطة {stationId}.");

        // Unprotect throws if the key ring no longer holds the key that encrypted the value, or if
        // the purpose differs.
        var connectionString = _dataProtectionProvider
            .CreateProtector(ProtectorPurpose)
            .Unprotect(mapping.EncryptedConnectionString);

        var options = new DbContextOptionsBuilder<StationDbContext>()
            .UseSqlServer(connectionString)
            .Options;

        var db = new StationDbContext(options);

        // ترقية آمنة للمخطط: قواعد المحطات اتُزوّدت قبل وجود جدول MobileUsers، و EnsureCreated
        // لا يضيف الجداول لقاعدة قائمة (لو كانت موجودة). بدل سكربتات الترحيل لكل محطة —
        // تُنشأ الجداول الناقصة هنا (idempotent) مرّة واحدة لكل محطة في دورة حياة العملية.
        if (!SchemaVerifiedStations.ContainsKey(stationId))
        {
            // The schema is only checked when the database is reachable. An unreachable station is
            // not cached, so it is retried on the next request, and the context is still returned.
            // If the check or the DDL throws, the context is disposed before the error goes on.
            try
            {
                if (await db.Database.CanConnectAsync(ct))
                {
                    await EnsureNewTablesAsync(db, ct);
                    // The station is marked only after the DDL has succeeded. Two first requests
                    // running at the same time may both run it, which the IF guards tolerate.
                    SchemaVerifiedStations[stationId] = true;
                }
            }
            catch
            {
                await db.DisposeAsync();
                throw;
            }
        }

        return db;
    }

    /// <summary>
    /// This cache is static, so it lives for the process and is shared across all factory
    /// instances. It is never cleared, which means a station database recreated mid-process is not
    /// checked again.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, bool> SchemaVerifiedStations = new();

    // ترقية آمنة للمخطط — الجداول والأعمدة الناقصة تُنشأ بشروط IF ... IS NULL (idempotent)،
    // يستدعيها CreateAsync لكل محطة أول طلب فقط (SchemaVerifiedStations cache).
    private static async Task EnsureNewTablesAsync(StationDbContext db, CancellationToken ct)
    {
        // If the table is missing, the script creates it with PartnerId. If an older table lacks
        // PartnerId, the script adds that column. Running it again does nothing.
        await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[MobileUsers]', N'U') IS NULL
BEGIN
    CREATE TABLE [MobileUsers] (
        [Id]           UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [CreatedAt]    DATETIME2        NOT NULL,
        [UpdatedAt]    DATETIME2        NOT NULL,
        [RowVersion]   BIGINT           NOT NULL,
        [Username]     NVARCHAR(100)    NOT NULL,
        [DisplayName]  NVARCHAR(200)    NULL,
        [PasswordHash] NVARCHAR(500)    NOT NULL,
        [IsActive]     BIT              NOT NULL DEFAULT 1,
        [PartnerId]    UNIQUEIDENTIFIER NULL
    );
    CREATE UNIQUE INDEX [IX_MobileUsers_Username] ON [MobileUsers] ([Username]);
END
ELSE IF COL_LENGTH(N'MobileUsers', N'PartnerId') IS NULL
BEGIN
    ALTER TABLE [MobileUsers] ADD [PartnerId] UNIQUEIDENTIFIER NULL;
END", ct);
    }
}
