namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// مزوّد دورة حياة محطة فرعية: إنشاؤها، تدوير مفتاح API الخاص بها، وإلغاؤها
/// مع حذف قاعدة بياناتها اختيارياً.
/// </summary>
public interface IStationProvisioningService
{
    Task<StationProvisionResult> ProvisionAsync(Guid stationId, string name, string? code, CancellationToken ct = default);

    /// <summary>تدوير رمز API لمحطة موجودة بلا إعادة إنشائها.</summary>
    Task<StationKeyRotationResult> RotateApiKeyAsync(Guid stationId, CancellationToken ct = default);

    /// <summary>
    /// When dropDatabase is false, the station's database is left in place.
    /// </summary>
    Task DeprovisionAsync(Guid stationId, bool dropDatabase, CancellationToken ct = default);
}
