/*
 * Keeps the latest sync status as one immutable snapshot. Each Report method copies the current
 * snapshot with `with`, swaps the copy in under a lock, then raises Changed so listeners reread
 * Current.
 */
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// تطبيق ملموس لخدمة حالة المزامنة — يحتفظ بآخر لقطة حالة تحت قفل.
/// اللقطة غير قابلة للتغيير (record)، فالقارئ يحصل على نسخة ثابتة
/// لا تتأثر بأي تحديث لاحق.
/// </summary>
public sealed class SyncStatusService : ISyncStatusService
{
    private readonly object _gate = new();
    private SyncStatusSnapshot _current = new();

    public SyncStatusSnapshot Current
    {
        get
        {
            lock (_gate) return _current;
        }
    }

    public event EventHandler? Changed;

    public void ReportDisabled()
        => Update(_current with { LastOutcome = SyncOutcome.Disabled });

    public void ReportNotConfigured()
        => Update(_current with { LastOutcome = SyncOutcome.NotConfigured });

    /// <summary>
    /// Only stamps the attempt time; the previous outcome, error and counts stay until success or
    /// failure is reported.
    /// </summary>
    public void ReportAttemptStarted()
        => Update(_current with { LastAttemptAtUtc = DateTime.UtcNow });

    /// <summary>
    /// One timestamp fills both fields so last attempt equals last success, and any earlier error
    /// message is cleared.
    /// </summary>
    public void ReportSuccess(int syncedCount)
    {
        var now = DateTime.UtcNow;
        Update(_current with
        {
            LastOutcome = SyncOutcome.Success,
            LastAttemptAtUtc = now,
            LastSuccessAtUtc = now,
            LastSyncedCount = syncedCount,
            LastErrorMessage = null
        });
    }

    public void ReportFailure(string errorMessage)
        => Update(_current with
        {
            LastOutcome = SyncOutcome.Failed,
            LastAttemptAtUtc = DateTime.UtcNow,
            LastErrorMessage = errorMessage
        });

    private void Update(SyncStatusSnapshot next)
    {
        lock (_gate) _current = next;
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
