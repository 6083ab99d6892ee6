namespace FuelStationSystem.Models.Update;

/// <summary>The latest published release; an empty Version means none is published.</summary>
public sealed record UpdateInfo
{
    public string Version { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public string PublishedAt { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public bool IsNewer { get; init; }
}
