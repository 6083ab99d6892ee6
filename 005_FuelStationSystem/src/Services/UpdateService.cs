/*
 * Covers the update check, the installer download and the hand-off to the installer.
 * CheckForUpdateAsync hides a release whose version equals the one IgnoreVersion saved in a text
 * file under application data. DownloadUpdateAsync streams the file to the temp folder and reports
 * percent progress. ApplyUpdateAndRestart launches the file and shuts the application down, so it
 * must come last.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using FuelStationSystem.Models.Update;

namespace FuelStationSystem.Services;

/// <summary>Checks for, downloads and starts a program update; remembers a version the user ignored.</summary>
public sealed class UpdateService
{
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FuelStationSystem");
    private static string IgnoredVersionPath => Path.Combine(DataDir, "ignored-version.txt");

    private readonly IUpdateCheckService _check;
    private readonly IHttpClientFactory _httpFactory;

    public UpdateService(IUpdateCheckService check, IHttpClientFactory httpFactory)
    {
        _check = check;
        _httpFactory = httpFactory;
    }

    public static string CurrentVersionString { get; } =
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>Null when the release source cannot be reached; an ignored version is not offered as newer.</summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        var info = await _check.GetLatestReleaseAsync();
        // Only a release offered as newer is checked, and the saved text must equal its version
        // exactly after trimming; the result is a copy with IsNewer cleared.
        if (info is { IsNewer: true } && File.Exists(IgnoredVersionPath)
            && File.ReadAllText(IgnoredVersionPath).Trim() == info.Version)
            return info with { IsNewer = false };
        return info;
    }

    /// <summary>Downloads the update into the temp folder; the file path, or null on failure.</summary>
    public async Task<string?> DownloadUpdateAsync(string url, IProgress<int> progress, CancellationToken ct)
    {
        // The file takes the last segment of the URL path, e.g. .../v2/setup.exe gives setup.exe
        // in the temp folder, and File.Create overwrites an existing file of that name.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
        try
        {
            var client = _httpFactory.CreateClient();
            // With no timeout, a long download is stopped only by the cancellation token, and
            // cancellation is not caught below.
            client.Timeout = Timeout.InfiniteTimeSpan;
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) return null;
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // Progress is reported only when the server sent a length, e.g. 40,960 of 81,920
                // bytes reports 50; without one the only report is the final 100.
                if (total > 0) progress.Report((int)(done * 100 / total.Value));
            }
            progress.Report(100);
            return path;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>Starts the downloaded installer and closes the program so it can replace it.</summary>
    public void ApplyUpdateAndRestart(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }

    public void IgnoreVersion(string version)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(IgnoredVersionPath, version);
    }
}
