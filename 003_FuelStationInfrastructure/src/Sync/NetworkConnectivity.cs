/*
 * Reports internet availability by checking for an available network interface, then pinging a
 * fixed address; a failed ping, a timeout past timeoutMs, or any exception yields false.
 */
using System.Net.NetworkInformation;

namespace FuelStation.Infrastructure.Sync;

/// <summary>فحص سريع لتوفر الإنترنت: واجهة شبكة متاحة ثم Ping لخادم DNS عام.</summary>
public static class NetworkConnectivity
{
    public static async Task<bool> IsInternetAvailableAsync(int timeoutMs = 2500)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return false;
        }

        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync("8.8.8.8", timeoutMs);
            return reply.Status == IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }
}
