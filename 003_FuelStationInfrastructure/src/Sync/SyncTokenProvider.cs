using System.Net.Http.Json;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Shared.Sync;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// يطلب رمز الدخول من السحابة (POST <see cref="TokenPath"/> بمعرّف المحطة ومفتاح API)
/// ويحتفظ به حتى انتهاء صلاحيته. يعيد null عند أي فشل.
/// </summary>
public sealed class SyncTokenProvider(
    IHttpClientFactory httpFactory,
    IStationContext stationContext,
    IOptionsMonitor<SyncAgentOptions> options,
    ILogger<SyncTokenProvider> logger) : ISyncTokenProvider
{
    /// <summary>مسار نقطة إصدار الرمز على خادم السحابة.</summary>
    public const string TokenPath = "api/auth/token";

    /// <summary>
    /// One caller at a time, so concurrent callers share one cached token instead of each
    /// requesting its own.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TokenResponse? _cached;

    public async Task<string?> GetTokenAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A cached token is reused until its ExpiresAtUtc passes.
            if (_cached is not null && _cached.ExpiresAtUtc > DateTime.UtcNow)
                return _cached.AccessToken;
            // The cache is cleared before the request, so a failed request leaves no old token
            // behind.
            _cached = null;

            var opts = options.CurrentValue;
            var client = httpFactory.CreateClient("CloudSync");
            // BaseUrl from options is used only when the named client has no base address.
            if (client.BaseAddress == null && !string.IsNullOrWhiteSpace(opts.BaseUrl))
                client.BaseAddress = new Uri(opts.BaseUrl);

            using var response = await client.PostAsJsonAsync(
                TokenPath, new TokenRequest(stationContext.StationId, opts.ApiKey), SyncJson.Http, ct);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogDebug("وكيل المزامنة: رفض الخادم طلب الرمز ({Status}).", (int)response.StatusCode);
                return null;
            }

            _cached = await response.Content.ReadFromJsonAsync<TokenResponse>(SyncJson.Http, ct);
            return _cached?.AccessToken;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogDebug(ex, "وكيل المزامنة: تعذّر الحصول على رمز الدخول.");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Invalidate()
    {
        // This blocks synchronously and waits for any token request already in flight.
        _gate.Wait();
        try { _cached = null; }
        finally { _gate.Release(); }
    }
}
