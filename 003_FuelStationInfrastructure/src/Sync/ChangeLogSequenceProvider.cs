/*
 * Hands out increasing change-log sequence numbers for the local SQLite database. Next seeds an
 * in-memory counter once from ReadMaxSeq and then only increments it under the lock, so the table
 * is read a single time per instance.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// تسلسل سجل التغييرات من قاعدة SQLite المحلية مباشرةً (بدلاً من Database.SqlQuery).
/// يقرأ MAX(Seq) مرة واحدة عند الطلب الأول ثم يزيده داخل القفل في الذاكرة فقط.
/// </summary>
public sealed class ChangeLogSequenceProvider : IChangeLogSequenceProvider
{
    private readonly string _dbPath;
    private readonly object _lock = new();
    /// <summary>
    /// Minus one marks the counter as not yet seeded.
    /// </summary>
    private long _current = -1;

    public ChangeLogSequenceProvider(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _dbPath = configuration["Database:LocalPath"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "FuelStationSystem", "fuel.db");
    }

    public long Next()
    {
        lock (_lock)
        {
            if (_current < 0)
            {
                // If MAX(Seq) is 41, this call returns 42 and later calls return 43, 44; a missing
                // file or any error seeds 0, so numbering starts at 1.
                _current = ReadMaxSeq();
            }
            _current++;
            return _current;
        }
    }

    private long ReadMaxSeq()
    {
        try
        {
            if (!File.Exists(_dbPath))
            {
                return 0;
            }

            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT MAX(Seq) FROM ChangeLogs";
            var scalar = cmd.ExecuteScalar();
            return scalar is null or DBNull ? 0 : Convert.ToInt64(scalar);
        }
        catch
        {
            return 0;
        }
    }
}
