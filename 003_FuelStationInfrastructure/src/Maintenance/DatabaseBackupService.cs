/*
 * Copies a local SQLite database with SQLite's online backup API, reading through a read-only
 * connection and writing through an unpooled one. BackupAsync does the copy. RestoreAsync first
 * checks the file header, then calls BackupAsync to keep a timestamped safety copy beside the live
 * database, and then copies the chosen file over it. RunDailyAutoBackupIfNeededAsync calls
 * BackupAsync into a Backup folder under the application base directory. Steps that can hit a
 * transient IOException go through RetryOnSharingViolationAsync.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FuelStation.Infrastructure.Maintenance;

/// <summary>
/// يدير النسخ الاحتياطي والاستعادة لقاعدة بيانات SQLite المحلية عبر آلية النسخ الساخن
/// (<see cref="SqliteConnection.BackupDatabase"/>) بدلاً من نسخ الملف مباشرةً،
/// بحيث يُؤخَذ لقطة متسقة حتى لو كان هناك اتصالات نشطة أو ملفات WAL مرافقة.
/// تنسيق النسخة: ملف <c>.db</c> واحد قابل لإعادة تشغيل البرنامج على جهاز آخر.
/// </summary>
public sealed class DatabaseBackupService : IDatabaseBackupService
{
    /// <summary>
    /// The 16-byte header that opens every SQLite 3 database: the text followed by a zero byte. A
    /// restore candidate's first 16 bytes are compared with it.
    /// </summary>
    private static readonly byte[] SqliteHeaderMagic = "SQLite format 3\0"u8.ToArray();

    private readonly ILogger<DatabaseBackupService> _logger;

    public string DatabasePath { get; }

    public DatabaseBackupService(IConfiguration configuration, ILogger<DatabaseBackupService> logger)
    {
        _logger = logger;
        // The configured path is used when present. When the key is missing, the database is
        // fuel.db under the roaming AppData folder.
        DatabasePath = configuration["Database:LocalPath"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FuelStationSystem", "fuel.db");
    }

    public async Task<DatabaseBackupResult> BackupAsync(string destinationFilePath, CancellationToken ct = default)
    {
        if (!File.Exists(DatabasePath))
        {
            throw new FileNotFoundException("ملف قاعدة البيانات المحلية غير موجود.", DatabasePath);
        }

        var dir = Path.GetDirectoryName(destinationFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // An existing destination is deleted first, with retries, so the copy starts from an empty
        // file.
        if (File.Exists(destinationFilePath))
        {
            await RetryOnSharingViolationAsync(() => { File.Delete(destinationFilePath); return Task.CompletedTask; }, ct);
        }

        // The whole open-and-copy block is retried. Each failed attempt disposes both connections
        // before the next attempt opens them again.
        await RetryOnSharingViolationAsync(async () =>
        {
            await using var source = new SqliteConnection($"Data Source={DatabasePath};Mode=ReadOnly;Pooling=False");
            await using var destination = new SqliteConnection($"Data Source={destinationFilePath};Pooling=False");
            await source.OpenAsync(ct);
            await destination.OpenAsync(ct);
            source.BackupDatabase(destination);
        }, ct);

        // Releases pooled connections held anywhere in the process, so none keeps the source or
        // the new copy open.
        SqliteConnection.ClearAllPools();

        var size = new FileInfo(destinationFilePath).Length;
        _logger.LogInformation("تم إنشاء نسخة احتياطية من قاعدة البيانات: {Path} ({Size} بايت)", destinationFilePath, size);
        return new DatabaseBackupResult(destinationFilePath, size, DateTime.UtcNow);
    }

    public async Task<DatabaseBackupResult> RestoreAsync(string sourceFilePath, CancellationToken ct = default)
    {
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("ملف النسخة الاحتياطية المحدَّد غير موجود.", sourceFilePath);
        }

        // Wrapped in the retry because opening the file can throw IOException while another
        // process holds it. A header mismatch throws InvalidOperationException, which is not
        // retried.
        await RetryOnSharingViolationAsync(() => { ValidateSqliteFile(sourceFilePath); return Task.CompletedTask; }, ct);

        if (File.Exists(DatabasePath))
        {
            // The name carries local time down to the second. Two restores within the same second
            // target the same file, which BackupAsync deletes before writing.
            var safetyPath = Path.Combine(
                Path.GetDirectoryName(DatabasePath)!,
                $"fuel.before-restore.{DateTime.Now:yyyyMMdd-HHmmss}.db");
            await BackupAsync(safetyPath, ct);
            _logger.LogInformation("نسخة أمان تلقائية قبل الاستعادة محفوظة في: {Path}", safetyPath);
        }

        // Pooled connections are released before the live database is overwritten.
        SqliteConnection.ClearAllPools();

        await RetryOnSharingViolationAsync(async () =>
        {
            await using var source = new SqliteConnection($"Data Source={sourceFilePath};Mode=ReadOnly;Pooling=False");
            await using var destination = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
            await source.OpenAsync(ct);
            await destination.OpenAsync(ct);
            source.BackupDatabase(destination);
        }, ct);

        SqliteConnection.ClearAllPools();

        var size = new FileInfo(DatabasePath).Length;
        _logger.LogWarning("تمت استعادة قاعدة البيانات من نسخة احتياطية: {Source}", sourceFilePath);
        return new DatabaseBackupResult(DatabasePath, size, DateTime.UtcNow);
    }

    public async Task<DatabaseBackupResult?> RunDailyAutoBackupIfNeededAsync(CancellationToken ct = default)
    {
        if (!File.Exists(DatabasePath))
        {
            return null;
        }

        var backupDir = Path.Combine(AppContext.BaseDirectory, "Backup");
        try
        {
            Directory.CreateDirectory(backupDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "تعذّر إنشاء مجلد النسخ الاحتياطي التلقائي: {Dir}", backupDir);
            return null;
        }

        // The file name uses the local date. The only guard against repeating the backup is
        // whether that day's file already exists.
        var todayFile = Path.Combine(backupDir, $"FuelStation-Auto-{DateTime.Now:yyyy-MM-dd}.db");
        if (File.Exists(todayFile))
        {
            return null;
        }

        // Failures are logged and returned as null instead of being thrown.
        try
        {
            var result = await BackupAsync(todayFile, ct);
            _logger.LogInformation("تم إنشاء النسخة الاحتياطية اليومية التلقائية: {Path}", todayFile);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "فشل إنشاء النسخة الاحتياطية اليومية التلقائية: {Path}", todayFile);
            return null;
        }
    }

    private static void ValidateSqliteFile(string path)
    {
        Span<byte> header = stackalloc byte[16];
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // A file shorter than 16 bytes, or one whose first 16 bytes differ, is rejected.
            // FileShare.ReadWrite lets the check read a file that another process has open for
            // writing.
            if (fs.Read(header) < 16 || !header.SequenceEqual(SqliteHeaderMagic))
            {
                throw new InvalidOperationException("الملف المحدَّد ليس ملف قاعدة بيانات SQLite صالحاً (لا يطابق ترويسة SQLite المتوقَّعة).");
            }
        }
    }

    /// <summary>
    /// إعادة محاولة قصيرة عند "المشاركة المخالفة" للملف — قد يحدث لحظياً حتى بعد
    /// إغلاق جميع الاتصالات إذا لم يُحرِّر النظام الملف بعد، خصوصاً مع ملفات WAL المرافقة.
    /// </summary>
    private static async Task RetryOnSharingViolationAsync(Func<Task> action, CancellationToken ct, int maxAttempts = 6)
    {
        // With maxAttempts 6, the delays after attempts 1 to 5 are 150, 300, 450, 600 and 750 ms,
        // 2250 ms in total. The sixth IOException propagates, as do other exception types and
        // cancellation during a delay.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await action();
                return;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                await Task.Delay(150 * attempt, ct);
            }
        }
    }
}

/// <summary>
/// For a backup, FilePath is the copy that was written. For a restore, it is the live database
/// path.
/// </summary>
public sealed record DatabaseBackupResult(string FilePath, long SizeBytes, DateTime CompletedAtUtc);
