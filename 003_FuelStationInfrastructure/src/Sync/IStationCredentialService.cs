namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// التحقق من مفتاح API الخاص بمحطة فرعية.
/// </summary>
public interface IStationCredentialService
{
    /// <summary>يعيد <see langword="true"/> فقط عند تطابق المفتاح مع المحطة المحدَّدة.</summary>
    Task<bool> VerifyAsync(Guid stationId, string apiKey, CancellationToken ct = default);
}
