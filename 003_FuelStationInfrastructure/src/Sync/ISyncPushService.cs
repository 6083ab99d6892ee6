namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// دفع سجلات التغيير المعلَّقة من الفرع إلى المركز.
/// </summary>
public interface ISyncPushService
{
    /// <summary>دورة دفع واحدة — يستدعيها العمل الدوري.</summary>
    Task RunOnceAsync(CancellationToken ct);

    /// <summary>يعيد عدد السجلات المعلَّقة في ChangeLog.</summary>
    Task<int> GetPendingCountAsync(CancellationToken ct = default);

    /// <summary>يفحص إمكانية الوصول إلى المركز.</summary>
    Task<bool> CheckServerReachableAsync(CancellationToken ct = default);
}
