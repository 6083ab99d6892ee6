namespace FuelStation.Application.Common.Interfaces;

/// <summary>
/// نتيجة آخر محاولة مزامنة،
/// تُقرأ من <see cref="ISyncStatusService.Current"/> لتُعرض للمستخدم في صفحة الحالة.
/// </summary>
public sealed record SyncStatusSnapshot
{
    /// <summary>
    /// Defaults to NeverRun until the first attempt, with both timestamps null and the count 0.
    /// </summary>
    public SyncOutcome LastOutcome { get; init; } = SyncOutcome.NeverRun;
    public DateTime? LastAttemptAtUtc { get; init; }
    public DateTime? LastSuccessAtUtc { get; init; }
    public string? LastErrorMessage { get; init; }
    public int LastSyncedCount { get; init; }
}
