using System.Text.Json;
using System.Text.Json.Serialization;

namespace FuelStation.Shared.Sync;

/// <summary>Opcje JSON wspólne dla stacji i biura - ten sam format po obu stronach.</summary>
public static class SyncJson
{
    /// <summary>
    /// IgnoreCycles drops repeated references rather than throwing, so entity graphs with
    /// back-references still serialize.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Opcje dla wysyłki HTTP - bez obsługi cykli referencji.</summary>
    public static readonly JsonSerializerOptions Http = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
