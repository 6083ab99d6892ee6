/*
 * Report methods record sync attempts and their results, which are exposed as the Current snapshot
 * with a Changed event.
 */
namespace FuelStation.Application.Common.Interfaces;

public interface ISyncStatusService
{
    SyncStatusSnapshot Current { get; }

    event EventHandler? Changed;

    void ReportDisabled();
    void ReportNotConfigured();
    void ReportAttemptStarted();
    void ReportSuccess(int syncedCount);
    void ReportFailure(string errorMessage);
}

public enum SyncOutcome
{
    /// <summary>
    /// As the first member, NeverRun has value zero and is the enum's default.
    /// </summary>
    NeverRun,
    Success,
    Failed,
    Disabled,
    NotConfigured,
}
