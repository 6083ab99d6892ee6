/*
 * Backs up the station database and then changes it. It shows that a junk file is refused without
 * harm, restores the backup, and checks that the daily automatic backup runs at most once per day.
 */
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Infrastructure.Maintenance;
using FuelStation.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Tests.Maintenance;

public class BackupTests : IClassFixture<StationFixture>
{
    private readonly StationFixture _station;
    public BackupTests(StationFixture station) => _station = station;

    [Fact]
    public async Task Restore_brings_the_database_back_as_at_the_backup_and_the_daily_backup_runs_once_a_day()
    {
        var backups = _station.Services.GetRequiredService<IDatabaseBackupService>();
        Assert.Equal(_station.DatabasePath, backups.DatabasePath);
        // Sorted names make the before and after lists comparable regardless of row order.
        var names = () => _station.Db(db => db.FuelTypes.Select(f => f.Name).OrderBy(n => n).ToListAsync());
        var before = await names();

        var file = Path.Combine(_station.Folder, "out", "backup.db");
        Assert.True((await backups.BackupAsync(file)).SizeBytes > 0);
        await _station.Send(new CreateFuelTypeCommand("كاز"));
        Assert.Contains("كاز", await names());

        var junk = Path.Combine(_station.Folder, "out", "junk.db");
        await File.WriteAllTextAsync(junk, "not a database at all");
        // A file that is not a database is refused, and the live data stays as it was.
        await Assert.ThrowsAsync<InvalidOperationException>(() => backups.RestoreAsync(junk));
        Assert.Contains("كاز", await names());

        await backups.RestoreAsync(file);
        Assert.Equal(before, await names());
        // Restore leaves one copy of the replaced database in the station folder; the refused junk
        // restore left none.
        Assert.Single(Directory.GetFiles(_station.Folder, "fuel.before-restore.*.db"));

        // App.RunDailyAutoBackupAsync: the first start of the day makes the file, later starts skip it.
        var today = Path.Combine(AppContext.BaseDirectory, "Backup", $"FuelStation-Auto-{DateTime.Now:yyyy-MM-dd}.db");
        if (File.Exists(today)) File.Delete(today);
        try
        {
            Assert.Equal(today, (await backups.RunDailyAutoBackupIfNeededAsync())?.FilePath);
            Assert.Null(await backups.RunDailyAutoBackupIfNeededAsync());
        }
        finally { File.Delete(today); }
    }
}
