using FuelStationSystem.Models.Update;

namespace FuelStationSystem.Services;

public interface IUpdateCheckService
{
    string CurrentVersion { get; }
    /// <summary>The repository's web page; empty when no repository is configured.</summary>
    string RepositoryUrl { get; }
    /// <summary>The latest release, or null when the release source cannot be reached.</summary>
    Task<UpdateInfo?> GetLatestReleaseAsync(CancellationToken ct = default);
}
