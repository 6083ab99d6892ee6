namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// إعدادات وكيل المزامنة السحابية (القسم CloudSync).
/// </summary>
public sealed class SyncAgentOptions
{
    public bool Enabled { get; set; }

    /// <summary>عنوان خادم السحابة، مثل https://cloud.example.com/ .</summary>
    public string BaseUrl { get; set; } = string.Empty;

    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Zero or less means 30 seconds.</summary>
    public int IntervalSeconds { get; set; } = 30;

    public int BatchSize { get; set; } = 200;
}
