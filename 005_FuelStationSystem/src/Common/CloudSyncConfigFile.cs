using System.IO;
using System.Text.Json;

namespace FuelStationSystem.Common;

/// <summary>
/// The cloud-sync settings file. App loads it as a JSON configuration source with reload on change,
/// so a saved file is applied to the CloudSync options without a restart.
/// </summary>
public static class CloudSyncConfigFile
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FuelStationSystem", "cloudsync.json");

    public sealed class Model
    {
        public bool Enabled { get; set; }
        public string BaseUrl { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public int IntervalSeconds { get; set; }
        public int BatchSize { get; set; }
    }

    public static void Save(Model model)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new { CloudSync = model },
            new JsonSerializerOptions { WriteIndented = true }));
    }
}
