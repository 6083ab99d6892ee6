using System.Security.Cryptography;
using System.Text;
using FuelStation.Infrastructure.Persistence.Master;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// يتحقق من مفتاح API لمحطة بمقارنة بصمته (SHA-256) بالبصمة المحفوظة في القاعدة الرئيسية؛
/// المفتاح نفسه لا يُحفظ أبداً.
/// </summary>
public sealed class StationCredentialService(MasterDbContext master) : IStationCredentialService
{
    public async Task<bool> VerifyAsync(Guid stationId, string apiKey, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(apiKey)) return false;

        var stored = await master.StationApiCredentials
            .Where(c => c.StationTenantId == stationId)
            .Select(c => c.ApiKeyHash)
            .FirstOrDefaultAsync(ct);
        if (stored is null) return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(stored), Encoding.ASCII.GetBytes(HashApiKey(apiKey)));
    }

    /// <summary>The stored form of an API key: its SHA-256 digest in hex.</summary>
    internal static string HashApiKey(string apiKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)));
}
