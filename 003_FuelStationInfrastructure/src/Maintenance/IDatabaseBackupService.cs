namespace FuelStation.Infrastructure.Maintenance;

/// <summary>
/// النسخ الاحتياطي والاستعادة والنسخ اليومي التلقائي لقاعدة البيانات المحلية
/// (افتراضياً <c>%AppData%\FuelStationSystem\fuel.db</c>).
/// </summary>
public interface IDatabaseBackupService
{
    /// <summary>
    /// This is the file RestoreAsync overwrites and that all backups copy.
    /// </summary>
    string DatabasePath { get; }

    Task<DatabaseBackupResult> BackupAsync(string destinationFilePath, CancellationToken ct = default);

    /// <summary>
    /// Before overwriting, a safety copy of the current database is made beside it.
    /// </summary>
    Task<DatabaseBackupResult> RestoreAsync(string sourceFilePath, CancellationToken ct = default);

    /// <summary>
    /// Returns null when the database is missing, today's file already exists, or the backup fails.
    /// </summary>
    Task<DatabaseBackupResult?> RunDailyAutoBackupIfNeededAsync(CancellationToken ct = default);
}
