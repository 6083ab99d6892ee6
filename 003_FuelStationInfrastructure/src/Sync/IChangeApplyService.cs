using FuelStation.Infrastructure.Persistence.Tenant;
using FuelStation.Shared.Sync;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// تطبيق حزمة سجلات تغيير واردة على قاعدة بيانات محطة، وإرجاع نتيجة الدفع.
/// </summary>
public interface IChangeApplyService
{
    /// <summary>
    /// All incoming changes are applied to the given station context db.
    /// </summary>
    Task<SyncPushResult> ApplyAsync(StationDbContext db, IReadOnlyList<ChangeLogPushItem> changes, CancellationToken ct = default);
}
