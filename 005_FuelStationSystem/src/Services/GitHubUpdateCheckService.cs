/*
 * Asks the GitHub releases API for the newest release of the configured repository and condenses
 * the JSON into an UpdateInfo. A blank repository makes every lookup return null without a
 * request. A 404 gives an empty UpdateInfo. Other failing statuses, network, timeout and JSON
 * errors give null.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using FuelStationSystem.Models.Update;
using Microsoft.Extensions.Configuration;

namespace FuelStationSystem.Services;

/// <summary>
/// Reads the latest release of the repository named by configuration key "Update:GitHubRepository"
/// ("owner/name") through the "GitHubUpdate" client.
/// </summary>
public sealed class GitHubUpdateCheckService : IUpdateCheckService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly string _repository;

    public GitHubUpdateCheckService(IHttpClientFactory httpFactory, IConfiguration configuration)
    {
        _httpFactory = httpFactory;
        // Slashes are trimmed so "/owner/name/" and "owner/name" give the same value, which is
        // used in both the API path and RepositoryUrl.
        _repository = (configuration["Update:GitHubRepository"] ?? "").Trim().Trim('/');
    }

    public string CurrentVersion => UpdateService.CurrentVersionString;

    public string RepositoryUrl => _repository.Length == 0 ? "" : $"https://github.com/{_repository}";

    public async Task<UpdateInfo?> GetLatestReleaseAsync(CancellationToken ct = default)
    {
        if (_repository.Length == 0) return null;
        try
        {
            var client = _httpFactory.CreateClient("GitHubUpdate");
            // The path is relative, so the named client must have a base address, or the request
            // cannot be built.
            using var response = await client.GetAsync($"repos/{_repository}/releases/latest", ct);
            // No release published yet.
            if (response.StatusCode == HttpStatusCode.NotFound) return new UpdateInfo();
            if (!response.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A tag such as "v2.1.0" becomes "2.1.0". A missing tag gives an empty Version, which
            // IsNewer treats as not newer.
            var version = (Str(root, "tag_name") ?? "").TrimStart('v', 'V');
            string downloadUrl = "";
            // The first asset with a URL is kept as a fallback, but the first .exe or .msi ends
            // the search, e.g. [notes.zip, setup.msi] gives setup.msi.
            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
                foreach (var a in assets.EnumerateArray())
                {
                    var url = Str(a, "browser_download_url");
                    if (url is null) continue;
                    if (downloadUrl.Length == 0) downloadUrl = url;
                    if (url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                    { downloadUrl = url; break; }
                }
            return new UpdateInfo
            {
                Version = version,
                ReleaseNotes = Str(root, "body") ?? "",
                PublishedAt = DateTime.TryParse(Str(root, "published_at"), out var at) ? at.ToLocalTime().ToString("yyyy-MM-dd") : "",
                DownloadUrl = downloadUrl,
                IsNewer = IsNewer(version, CurrentVersion)
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Both sides must parse as System.Version, e.g. "2.1" against "2.0.0" is newer. An unparsable
    /// side gives false.
    /// </summary>
    private static bool IsNewer(string version, string current)
        => Version.TryParse(version, out var v) && Version.TryParse(current, out var c) && v > c;
}
