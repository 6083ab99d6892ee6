namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// مزوّد رمز الوصول المستخدم في طلبات المزامنة.
/// </summary>
public interface ISyncTokenProvider
{
    /// <summary>
    /// May return null when no token is available.
    /// </summary>
    Task<string?> GetTokenAsync(CancellationToken ct = default);

    /// <summary>يمسح الرمز المخزَّن مؤقتاً.</summary>
    void Invalidate();
}
