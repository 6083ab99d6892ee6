using System.Data;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using FuelStation.Domain.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FuelStation.Infrastructure.Persistence;

/// <summary>
/// Static and stateless apart from constants; every method works only through the context, managers
/// and logger passed in, so callers decide the scope and lifetime of those objects.
/// </summary>
public static class DbSeeder
{
    /// <summary>
    /// These role names are the lookup keys for RoleExistsAsync, FindByNameAsync and
    /// AddToRoleAsync. Changing a value does not rename a role already stored, and the grant steps
    /// then find no role under the new name and skip their grants.
    /// </summary>
    public const string RoleSaasAdmin = "SaasAdmin";
    public const string RoleStationOperator = "StationOperator";
    /// <summary>
    /// PartnerViewer is given only the two read codes listed in SeedPermissionsAsync, and
    /// StationOperator is created without any permission link in this class.
    /// </summary>
    public const string RolePartnerViewer = "PartnerViewer";

    // Permission codes + default descriptions — used for ADD-ONLY migration
    // when new permissions are added in later versions.
    public static readonly (string Code, string Desc, string Module)[] DefaultPermissions =
    [
        ("Fuel.Read",              "عرض أنواع الوقود والخزانات",          "Fuel"),
        ("Fuel.Manage",            "إدارة أنواع الوقود والخزانات",         "Fuel"),
        ("Pump.Read",              "عرض المضخّات",                         "Fuel"),
        ("Pump.Manage",            "إدارة المضخّات",                       "Fuel"),
        ("PumpReading.Enter",      "إدخال قراءات العدّاد",                 "Fuel"),
        ("FuelPurchase.Add",       "تسجيل مشتريات الوقود",                 "Fuel"),
        ("Cycle.Read",             "عرض الدورات المحاسبية",                "Accounting"),
        ("Cycle.Manage",           "فتح وإدارة الدورات",                   "Accounting"),
        ("Cycle.Close",            "إغلاق الدورة المحاسبية",               "Accounting"),
        ("Partner.Read",           "عرض بيانات الشركاء",                   "Partners"),
        ("Partner.Manage",         "إدارة الشركاء والنسب",                 "Partners"),
        ("Partner.ViewProfits",    "عرض أرباح الشركاء",                    "Partners"),
        ("Employee.Read",          "عرض بيانات الموظفين",                  "Employees"),
        ("Employee.Manage",        "إدارة الموظفين والرواتب",              "Employees"),
        ("Expense.Read",           "عرض المصاريف",                         "Expenses"),
        ("Expense.Manage",         "إدارة المصاريف",                       "Expenses"),
        ("Report.View",            "عرض التقارير",                         "Reports"),
        ("Report.Export",          "تصدير التقارير PDF",                   "Reports"),
        ("Settings.Manage",        "إدارة إعدادات النظام",                 "Settings"),
        ("User.Manage",            "إدارة المستخدمين والأدوار",            "Users"),
        ("FreeLiters.Manage",      "إدارة اللترات المجانية",               "Fuel"),
        ("Distribution.Manage",    "إدارة توزيع الأرباح",                  "Accounting"),
        ("FinancialEntry.Manage",  "إدارة القيود المالية",                 "Accounting"),
        ("Documents.Manage",       "إدارة المستندات المرفقة",              "System"),
        ("Plugins.Manage",         "إدارة الإضافات وتوقيعها الرقمي",         "System"),
        ("Station.ManageStatus",   "إدارة حالة المحطة (مفتوحة/مغلقة، أوقات الدوام، توفر الوقود)", "Station"),
        ("MobileUsers.Manage",     "إدارة حسابات تطبيق الموبايل",                                 "Users"),
    ];

    /// <summary>
    /// Nine category names, inserted together only while the ExpenseCategories table is still
    /// empty.
    /// </summary>
    private static readonly string[] DefaultExpenseCategories =
    [
        "كهرباء", "ماء", "إيجار", "صيانة", "وقود داخلي", "مستلزمات مكتبية", "اتصالات", "نظافة", "أخرى"
    ];

    /// <summary>
    /// Each startup runs the upgrade chain, but adminPassword is used only when the seed section
    /// runs and no user with the admin e-mail exists yet.
    /// </summary>
    public static async Task SeedAsync(
        AppDbContext context,
        UserManager<AppUser> userManager,
        RoleManager<AppRole> roleManager,
        ILogger logger,
        string adminPassword)
    {
        // EnsureCreatedAsync builds the full current model only when the database does not exist.
        // On an existing database it adds nothing, which is why the Ensure...Schema methods below
        // patch older files by hand.
        await context.Database.EnsureCreatedAsync();

        // ── Schema upgrades (run BEFORE the "already seeded" early-return below) ──
        await EnsureChangeLogSchemaAsync(context, logger);
        // Each upgrade method opens the connection if needed, inspects one table and returns
        // quietly when it has nothing to do, so the chain can run on every start.
        await EnsureCycleProfitsSchemaAsync(context, logger);
        await EnsureFreeLitersSchemaAsync(context, logger);
        await EnsureFuelPurchasesSchemaAsync(context, logger);
        // Runs after EnsureFuelPurchasesSchemaAsync and reads the column list again, so it sees
        // any column that method just added.
        await EnsureFuelPurchasesCycleIdSchemaAsync(context, logger);
        await EnsureStationStatusSchemaAsync(context, logger);
        // The table is created here with both auto-off columns already present, so the next call
        // finds them and adds nothing for a freshly created table.
        await EnsureFuelAvailabilitySchemaAsync(context, logger);
        await EnsureFuelAvailabilityAutoOffSchemaAsync(context, logger);
        await EnsureMobileUsersSchemaAsync(context, logger);
        // On a brand-new database no role exists yet, so this step inserts the permission codes
        // but skips the admin grants; SeedPermissionsAsync grants them later in the same run.
        await EnsureNewPermissionsGrantedToAdminAsync(context, roleManager, logger);

        // The presence of any role row marks the database as seeded. A database that has roles but
        // lacks, say, a station does not get one from this method.
        if (await context.Roles.AnyAsync())
        {
            logger.LogInformation("Seed: البيانات الأساسية موجودة — تم التخطي.");
            return;
        }

        // Roles come first because SeedPermissionsAsync looks them up by name and
        // SeedAdminUserAsync adds the admin to SaasAdmin.
        await SeedRolesAsync(roleManager, logger);
        await SeedPermissionsAsync(context, roleManager, logger);
        await SeedAdminUserAsync(userManager, logger, adminPassword);
        // The station and its open cycle must exist before SeedFuelDataAsync attaches a tank to
        // the first station and SeedFuelPriceAsync prices the open cycle.
        await SeedStationAsync(context, logger);
        await SeedExpenseCategoriesAsync(context, logger);
        await SeedFuelDataAsync(context, logger);
        await SeedFuelPriceAsync(context, logger);
        // This save persists the role-permission links that SeedPermissionsAsync adds to the
        // context without saving them itself.
        await context.SaveChangesAsync();
    }

    // ── Default expense categories ─────
    private static async Task SeedExpenseCategoriesAsync(
        AppDbContext context, ILogger logger)
    {
        // Uses a synchronous Any; even a single existing category skips all nine defaults.
        if (context.ExpenseCategories.Any()) return;

        foreach (var name in DefaultExpenseCategories)
            context.ExpenseCategories.Add(new ExpenseCategory { Name = name });

        // All nine categories are written in one SaveChangesAsync call.
        await context.SaveChangesAsync();
        logger.LogInformation("إنشاء فئات المصاريف الافتراضية.");
    }

    private static async Task SeedStationAsync(AppDbContext context, ILogger logger)
    {
        // Only one default station is created, and only when the Stations table is empty.
        if (await context.Stations.AnyAsync()) return;

        var station = new Station
        {
            Name      = "محطة الوقود الرئيسية",
            Currency  = "IQD",
            CycleType = CycleType.Monthly
        };
        context.Stations.Add(station);
        // The station is saved before the cycle is built, so the cycle's StationId is read from
        // the saved station.
        await context.SaveChangesAsync();

        logger.LogInformation("إنشاء المحطة الافتراضية: {Name}", station.Name);

        // Create first accounting cycle for current month
        var cycle = new AccountingCycle
        {
            StationId = station.Id,
            StartDate = DateOnly.FromDateTime(DateTime.Today),
            Status    = CycleStatus.Open,
            Type      = CycleType.Monthly
        };
        // The cycle starts today with no EndDate and status Open. SeedFuelPriceAsync later finds
        // it through that Open status.
        context.AccountingCycles.Add(cycle);
        await context.SaveChangesAsync();

        // The month is formatted with "MMMM yyyy" under the current thread culture, so the logged
        // month name follows the host's locale.
        logger.LogInformation("إنشاء الدورة الافتراضية: {Month}", DateTime.Today.ToString("MMMM yyyy"));
    }

    /// <summary>
    /// Adds the ConfirmedAt, LastAttemptAt and RetryCount columns to ChangeLogs when they are
    /// absent, one ALTER statement per missing column.
    /// </summary>
    private static async Task EnsureChangeLogSchemaAsync(AppDbContext context, ILogger logger)
    {
        var connection = context.Database.GetDbConnection();
        // Opens the connection only if it was closed, and the finally block closes it only in that
        // case, so a connection the context already held open stays open for the steps that
        // follow.
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            // Case-insensitive because SQLite treats identifiers without regard to case, so a
            // column stored as "retrycount" still counts as present.
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(ChangeLogs);";
                using var reader = await cmd.ExecuteReaderAsync();
                var nameOrdinal = -1;
                while (await reader.ReadAsync())
                {
                    // The ordinal is resolved once from the first row and reused for the remaining
                    // rows.
                    if (nameOrdinal < 0) nameOrdinal = reader.GetOrdinal("name");
                    existingColumns.Add(reader.GetString(nameOrdinal));
                }
            }

            (string Name, string Definition)[] required =
            [
                ("ConfirmedAt",     "TEXT NULL"),
                ("LastAttemptAt",   "TEXT NULL"),
                ("RetryCount",      "INTEGER NOT NULL DEFAULT 0"),
            ];

            foreach (var (name, definition) in required)
            {
                // Columns already present are skipped, so a second run issues no ALTER statements.
                if (existingColumns.Contains(name)) continue;
                // SQLite refuses to add a NOT NULL column without a default, so RetryCount carries
                // DEFAULT 0 and every existing row reads 0 after the upgrade.
                await context.Database.ExecuteSqlRawAsync(
                    $"ALTER TABLE ChangeLogs ADD COLUMN {name} {definition};");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص {Column} إلى جدول ChangeLogs.", name);
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Adds the FuelPurchasesCost and FuelShortageCost columns to CycleProfits, stored as TEXT with
    /// the default '0'.
    /// </summary>
    private static async Task EnsureCycleProfitsSchemaAsync(AppDbContext context, ILogger logger)
    {
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(CycleProfits);";
                using var reader = await cmd.ExecuteReaderAsync();
                var nameOrdinal = -1;
                while (await reader.ReadAsync())
                {
                    if (nameOrdinal < 0) nameOrdinal = reader.GetOrdinal("name");
                    existingColumns.Add(reader.GetString(nameOrdinal));
                }
            }

            // An empty column set means the CycleProfits table does not exist, so there is nothing
            // to alter and the method returns.
            if (existingColumns.Count == 0) return;

            (string Name, string Definition)[] required =
            [
                ("FuelPurchasesCost", "TEXT NOT NULL DEFAULT '0'"),
                ("FuelShortageCost",  "TEXT NOT NULL DEFAULT '0'"),
            ];

            // Existing profit rows receive the text '0' in each new column; for example, a cycle's
            // profit row written before the upgrade reads FuelShortageCost '0'.
            foreach (var (name, definition) in required)
            {
                if (existingColumns.Contains(name)) continue;
                await context.Database.ExecuteSqlRawAsync(
                    $"ALTER TABLE CycleProfits ADD COLUMN {name} {definition};");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص {Column} إلى جدول CycleProfits.", name);
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// The IX_FreeLiters_FuelTypeId_CycleId index changed from UNIQUE to plain. For
    /// databases that still carry the old UNIQUE index, it is dropped and recreated as
    /// a plain index so several records for the same fuel type within one cycle are
    /// allowed. Idempotent; does nothing once no UNIQUE index remains.
    /// </summary>
    private static async Task EnsureFreeLitersSchemaAsync(AppDbContext context, ILogger logger)
    {
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            // Drop the old UNIQUE index on (FuelTypeId, CycleId) so databases created
            // before this change get the plain index.
            string? uniqueIndexName = null;
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA index_list('FreeLiters');";
                using var reader = await cmd.ExecuteReaderAsync();
                var nameOrdinal = -1; var uniqueOrdinal = -1;
                while (await reader.ReadAsync())
                {
                    // Both ordinals are taken from the first row and reused for the rest.
                    if (nameOrdinal < 0) { nameOrdinal = reader.GetOrdinal("name"); uniqueOrdinal = reader.GetOrdinal("unique"); }
                    var idxName = reader.GetString(nameOrdinal);
                    // Matches by name prefix, so a unique index whose name begins with
                    // IX_FreeLiters_FuelTypeId_CycleId is found; the loop stops at the first
                    // match.
                    if (reader.GetInt32(uniqueOrdinal) == 1 && idxName.StartsWith("IX_FreeLiters_FuelTypeId_CycleId", StringComparison.OrdinalIgnoreCase))
                    { uniqueIndexName = idxName; break; }
                }
            }

            if (uniqueIndexName != null)
            {
                // The index is dropped under the exact name found, in double quotes, before the
                // plain one is created.
                await context.Database.ExecuteSqlRawAsync($"DROP INDEX \"{uniqueIndexName}\";");
                // Because the old index has just been dropped, IF NOT EXISTS cannot hit the old
                // unique index. On a later run the index shows unique = 0, uniqueIndexName stays
                // null and nothing is touched.
                await context.Database.ExecuteSqlRawAsync(
                    "CREATE INDEX IF NOT EXISTS \"IX_FreeLiters_FuelTypeId_CycleId\" ON \"FreeLiters\" (\"FuelTypeId\", \"CycleId\");");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تم استبدال الفهرس الفريد القديم على FreeLiters(FuelTypeId, CycleId) بفهرس عادي — أصبح مسموحاً بتسجيل أكثر من سجل لنفس نوع الوقود ضمن الدورة نفسها.");
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Fuel shortage/partial-delivery — adds the two new FuelPurchases columns the
    /// reconciliation/shortage feature stores (see <see cref="FuelPurchase.ReceivedQty"/>
    /// / <see cref="FuelPurchase.ShortageNotes"/>). Idempotent, runs before the
    /// "already seeded" early-return. Existing rows are backfilled with ReceivedQty = Qty
    /// (i.e. "everything arrived as invoiced") so historical records stay self-consistent.
    /// </summary>
    private static async Task EnsureFuelPurchasesSchemaAsync(AppDbContext context, ILogger logger)
    {
        // Adds ReceivedQty and ShortageNotes to FuelPurchases and backfills ReceivedQty from Qty.
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(FuelPurchases);";
                using var reader = await cmd.ExecuteReaderAsync();
                var nameOrdinal = -1;
                while (await reader.ReadAsync())
                {
                    if (nameOrdinal < 0) nameOrdinal = reader.GetOrdinal("name");
                    existingColumns.Add(reader.GetString(nameOrdinal));
                }
            }

            // No columns reported means the FuelPurchases table is absent, so the method leaves it
            // alone.
            if (existingColumns.Count == 0) return;

            if (!existingColumns.Contains("ReceivedQty"))
            {
                // The column needs DEFAULT '0' to be added as NOT NULL, and the UPDATE then
                // replaces that zero. For example, a row with Qty 5000 ends with ReceivedQty 5000.
                await context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE FuelPurchases ADD COLUMN ReceivedQty TEXT NOT NULL DEFAULT '0';");
                // The copy runs only in the pass that adds the column, so rows saved afterwards
                // with a real shortage are never overwritten on later starts.
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE FuelPurchases SET ReceivedQty = Qty;");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص ReceivedQty إلى جدول FuelPurchases وتعبئته بقيمة Qty لكل السجلات القديمة (افتراض عدم وجود نقص سابق).");
            }

            // ShortageNotes is nullable, so existing rows simply hold NULL and need no backfill.
            if (!existingColumns.Contains("ShortageNotes"))
            {
                await context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE FuelPurchases ADD COLUMN ShortageNotes TEXT NULL;");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص ShortageNotes إلى جدول FuelPurchases.");
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Adds the nullable <c>FuelPurchases.CycleId</c> column (see
    /// <see cref="FuelPurchase.CycleId"/>) to databases that lack it, then backfills
    /// existing rows with a best-effort guess: the cycle of the tank's station that
    /// covers the purchase date, falling back to the station's earliest-starting cycle.
    /// Idempotent via the PRAGMA column check / <c>WHERE CycleId IS NULL</c>, safe to re-run.
    /// </summary>
    private static async Task EnsureFuelPurchasesCycleIdSchemaAsync(AppDbContext context, ILogger logger)
    {
        // Adds FuelPurchases.CycleId, fills it for older rows in two passes and ensures an index
        // on it.
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(FuelPurchases);";
                using var reader = await cmd.ExecuteReaderAsync();
                var nameOrdinal = -1;
                while (await reader.ReadAsync())
                {
                    if (nameOrdinal < 0) nameOrdinal = reader.GetOrdinal("name");
                    existingColumns.Add(reader.GetString(nameOrdinal));
                }
            }

            // An absent FuelPurchases table leaves nothing to add, backfill or index.
            if (existingColumns.Count == 0) return;

            // The column is added as nullable TEXT, so older rows start as NULL and both UPDATE
            // statements below can pick them out.
            if (!existingColumns.Contains("CycleId"))
            {
                await context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE FuelPurchases ADD COLUMN CycleId TEXT NULL;");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص CycleId إلى جدول FuelPurchases.");
            }

            // Best-effort backfill for existing rows: the accounting cycle of the
            // tank's station that contains this purchase's date; if none covers that
            // date, fall back to the station's earliest cycle. The second statement
            // only fills rows still NULL after the first.
            var backfilled = await context.Database.ExecuteSqlRawAsync(
                """
                UPDATE FuelPurchases
                SET CycleId = (
                    SELECT c.Id FROM AccountingCycles c
                    INNER JOIN Tanks t ON t.Id = FuelPurchases.TankId
                    WHERE c.StationId = t.StationId
                      AND c.StartDate <= FuelPurchases.Date
                      AND (c.EndDate IS NULL OR FuelPurchases.Date <= c.EndDate)
                    ORDER BY c.StartDate DESC
                    LIMIT 1
                )
                WHERE CycleId IS NULL;
                """);

            // Example: cycle A runs from the first to the last day of one month and cycle B starts
            // the next month with no EndDate. A purchase dated inside B's range gets B from the
            // first UPDATE. A purchase dated before A starts gets NULL there, then A here as the
            // earliest cycle. If cycles overlap, the first UPDATE picks the one with the latest
            // StartDate. Rows whose tank has no matching station cycle stay NULL. Both statements
            // run on every start but change only NULL rows.
            var fallback = await context.Database.ExecuteSqlRawAsync(
                """
                UPDATE FuelPurchases
                SET CycleId = (
                    SELECT c.Id FROM AccountingCycles c
                    INNER JOIN Tanks t ON t.Id = FuelPurchases.TankId
                    WHERE c.StationId = t.StationId
                    ORDER BY c.StartDate ASC
                    LIMIT 1
                )
                WHERE CycleId IS NULL;
                """);

            // Created with IF NOT EXISTS on every pass, so the index also appears where the column
            // was already present but unindexed.
            await context.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS \"IX_FuelPurchases_CycleId\" ON \"FuelPurchases\" (\"CycleId\");");

            // The two counts are the rows changed by each UPDATE. The warning is written only when
            // at least one row was filled, so repeat starts log nothing here.
            if (backfilled + fallback > 0)
            {
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت تعبئة CycleId لـ {Count} عملية شراء وقود قديمة بأفضل تخمين ممكن حسب تاريخ الشراء (ونسبة ما تعذّر مطابقته لأقدم دورة في محطته).",
                    backfilled + fallback);
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Station status screen — adds the five new nullable/defaulted columns the
    /// Stations table gained (<c>IsOpen</c>, <c>OpeningTime</c>, <c>ClosingTime</c>,
    /// <c>Latitude</c>, <c>Longitude</c>). Idempotent, runs before the "already seeded"
    /// early-return so existing databases get the columns added before anything reads
    /// the station status fields. Existing rows are backfilled with IsOpen = 1 (open) so
    /// historical data stays self-consistent with the new station default of "open".
    /// </summary>
    private static async Task EnsureStationStatusSchemaAsync(AppDbContext context, ILogger logger)
    {
        // Adds IsOpen, OpeningTime, ClosingTime, Latitude and Longitude to Stations when they are
        // missing.
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(Stations);";
                using var reader = await cmd.ExecuteReaderAsync();
                var nameOrdinal = -1;
                while (await reader.ReadAsync())
                {
                    if (nameOrdinal < 0) nameOrdinal = reader.GetOrdinal("name");
                    existingColumns.Add(reader.GetString(nameOrdinal));
                }
            }

            // An empty column list means the Stations table does not exist, and the method returns
            // without altering anything.
            if (existingColumns.Count == 0) return;

            (string Name, string Definition)[] required =
            [
                ("IsOpen",       "INTEGER NOT NULL DEFAULT 1"),
                ("OpeningTime",  "TEXT NULL"),
                ("ClosingTime",  "TEXT NULL"),
                ("Latitude",     "REAL NULL"),
                ("Longitude",    "REAL NULL"),
            ];

            foreach (var (name, definition) in required)
            {
                if (existingColumns.Contains(name)) continue;
                // IsOpen is added with DEFAULT 1, so every existing station reads as open. The
                // time columns are TEXT and the coordinates REAL, all nullable.
                await context.Database.ExecuteSqlRawAsync(
                    $"ALTER TABLE Stations ADD COLUMN {name} {definition};");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص {Column} إلى جدول Stations.", name);
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Station status screen — creates the new <c>FuelAvailabilities</c> table and its
    /// unique (StationId, FuelTypeId) index if the table doesn't exist yet. Runs BEFORE
    /// the "already seeded" early-return so databases that existed before this feature
    /// (where EnsureCreated no longer creates missing tables) get it too.
    /// </summary>
    private static async Task EnsureFuelAvailabilitySchemaAsync(AppDbContext context, ILogger logger)
    {
        // Creates the FuelAvailabilities table and its unique index when the table is absent.
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            bool tableExists;
            using (var cmd = connection.CreateCommand())
            {
                // sqlite_master has a row for each table. When none matches, ExecuteScalarAsync
                // returns null and tableExists is false.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='FuelAvailabilities';";
                tableExists = await cmd.ExecuteScalarAsync() is not null;
            }

            if (!tableExists)
            {
                // The table is created with every current column, including AutoUnavailableTime
                // and LastAutoDisabledDate, and with IsAvailable defaulting to 1.
                await context.Database.ExecuteSqlRawAsync(
                    """
                    CREATE TABLE "FuelAvailabilities" (
                        "Id" TEXT NOT NULL PRIMARY KEY,
                        "CreatedAt" TEXT NOT NULL,
                        "UpdatedAt" TEXT NOT NULL,
                        "RowVersion" INTEGER NOT NULL,
                        "StationId" TEXT NOT NULL,
                        "FuelTypeId" TEXT NOT NULL,
                        "IsAvailable" INTEGER NOT NULL DEFAULT 1,
                        "AutoUnavailableTime" TEXT NULL,
                        "LastAutoDisabledDate" TEXT NULL
                    );
                    """);
                // The unique index allows at most one availability row for each station and fuel
                // type pair, so inserting a second row for the same pair fails.
                await context.Database.ExecuteSqlRawAsync(
                    "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_FuelAvailabilities_StationId_FuelTypeId\" ON \"FuelAvailabilities\" (\"StationId\", \"FuelTypeId\");");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تم إنشاء جدول FuelAvailabilities الجديد (ميزة حالة المحطة).");
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// The <c>FuelAvailabilities</c> table gained two nullable columns
    /// (<c>AutoUnavailableTime</c> / <c>LastAutoDisabledDate</c>) after its initial
    /// deployment. Databases created before that change lack them, so add whichever
    /// columns are missing — keeps existing databases working without a full schema
    /// reset. Idempotent; mirrors <see cref="EnsureStationStatusSchemaAsync"/>'s
    /// PRAGMA-based approach.
    /// </summary>
    private static async Task EnsureFuelAvailabilityAutoOffSchemaAsync(AppDbContext context, ILogger logger)
    {
        // Adds AutoUnavailableTime and LastAutoDisabledDate to FuelAvailabilities when they are
        // missing.
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(FuelAvailabilities);";
                using var reader = await cmd.ExecuteReaderAsync();
                var nameOrdinal = -1;
                while (await reader.ReadAsync())
                {
                    if (nameOrdinal < 0) nameOrdinal = reader.GetOrdinal("name");
                    existingColumns.Add(reader.GetString(nameOrdinal));
                }
            }

            // No columns means the table is absent, so there is nothing to alter and the method
            // returns.
            if (existingColumns.Count == 0) return;

            (string Name, string Definition)[] required =
            [
                ("AutoUnavailableTime", "TEXT NULL"),
                ("LastAutoDisabledDate", "TEXT NULL"),
            ];

            foreach (var (name, definition) in required)
            {
                // A table created earlier in the same run already has both columns, so the loop
                // adds nothing then.
                if (existingColumns.Contains(name)) continue;
                await context.Database.ExecuteSqlRawAsync(
                    $"ALTER TABLE FuelAvailabilities ADD COLUMN {name} {definition};");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص {Column} إلى جدول FuelAvailabilities.", name);
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Mobile app accounts — creates the <c>MobileUsers</c> table (with its unique
    /// Username index) if it doesn't exist yet, or adds the <c>PartnerId</c> column if
    /// the table exists without it. Idempotent; runs before the "already seeded"
    /// early-return so existing databases are handled.
    /// </summary>
    private static async Task EnsureMobileUsersSchemaAsync(AppDbContext context, ILogger logger)
    {
        // Creates the MobileUsers table when it is missing; otherwise it only ensures the
        // PartnerId column exists.
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) await connection.OpenAsync();

        try
        {
            bool tableExists;
            using (var cmd = connection.CreateCommand())
            {
                // The same sqlite_master test as for FuelAvailabilities: a null scalar result
                // means the table does not exist.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='MobileUsers';";
                tableExists = await cmd.ExecuteScalarAsync() is not null;
            }

            // Only an existing table needs its columns inspected; a new table is created below
            // with PartnerId already in it.
            if (tableExists)
            {
                // Table already exists — just make sure the PartnerId column is there.
                var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(MobileUsers);";
                    using var reader = await cmd.ExecuteReaderAsync();
                    var nameOrdinal = -1;
                    while (await reader.ReadAsync())
                    {
                        if (nameOrdinal < 0) nameOrdinal = reader.GetOrdinal("name");
                        existingColumns.Add(reader.GetString(nameOrdinal));
                    }
                }

                // PartnerId is nullable, so existing mobile accounts keep NULL after the column is
                // added.
                if (!existingColumns.Contains("PartnerId"))
                {
                    await context.Database.ExecuteSqlRawAsync(
                        "ALTER TABLE MobileUsers ADD COLUMN PartnerId TEXT NULL;");
                    logger.LogWarning(
                        "ترقية ذاتية لقاعدة البيانات: تمت إضافة العمود الناقص PartnerId إلى جدول MobileUsers.");
                }
            }
            else
            {
                // Table missing — create it directly.
                await context.Database.ExecuteSqlRawAsync(
                    """
                    CREATE TABLE "MobileUsers" (
                        "Id" TEXT NOT NULL PRIMARY KEY,
                        "CreatedAt" TEXT NOT NULL,
                        "UpdatedAt" TEXT NOT NULL,
                        "RowVersion" INTEGER NOT NULL,
                        "Username" TEXT NOT NULL,
                        "DisplayName" TEXT NULL,
                        "PasswordHash" TEXT NOT NULL,
                        "IsActive" INTEGER NOT NULL DEFAULT 1,
                        "PartnerId" TEXT NULL
                    );
                    """);
                // The unique index rejects a second account with the same Username.
                await context.Database.ExecuteSqlRawAsync(
                    "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_MobileUsers_Username\" ON \"MobileUsers\" (\"Username\");");
                logger.LogWarning(
                    "ترقية ذاتية لقاعدة البيانات: تم إنشاء جدول MobileUsers الجديد (حسابات تطبيق الموبايل).");
            }
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Same add-only rationale as <see cref="SeedPermissionsAsync"/>, run earlier and
    /// independently of the "already seeded" early-return — fixes existing deployments
    /// where a newly added permission (see <see cref="DefaultPermissions"/>) would have
    /// been skipped along with the rest of the seed, leaving that feature unassigned to
    /// any role (and, for SaasAdmin specifically, unable to use the new feature).
    /// </summary>
    private static async Task EnsureNewPermissionsGrantedToAdminAsync(
        AppDbContext context, RoleManager<AppRole> roleManager, ILogger logger)
    {
        // The first phase inserts every code from DefaultPermissions that is not stored yet; the
        // second phase links each stored code to SaasAdmin.
        var addedAny = false;
        foreach (var (code, desc, module) in DefaultPermissions)
        {
            // Matches on Code only, so the description and module of a code already stored are
            // left unchanged even if the array text differs.
            if (await context.Permissions.AnyAsync(p => p.Code == code)) continue;
            context.Permissions.Add(new AppPermission { Code = code, Description = desc, Module = module });
            addedAny = true;
        }

        if (addedAny)
        {
            // Saved before the grant loop because FirstOrDefaultAsync queries the database and
            // would not return permissions that are only added to the context.
            await context.SaveChangesAsync();
            logger.LogInformation("تمّت إضافة أكواد صلاحيات جديدة عند بدء التشغيل.");
        }

        // On a fresh database the role does not exist yet at this point in SeedAsync, so the
        // method stops after inserting codes.
        var adminRole = await roleManager.FindByNameAsync(RoleSaasAdmin);
        if (adminRole == null) return;

        var grantedAny = false;
        foreach (var (code, _, _) in DefaultPermissions)
        {
            // A code whose permission row is missing is skipped rather than treated as an error.
            var permission = await context.Permissions.FirstOrDefaultAsync(p => p.Code == code);
            if (permission == null) continue;

            // Checks the database for an existing link; each code maps to a distinct permission,
            // so one pass never queues the same pair twice.
            var already = await context.RolePermissions.AnyAsync(
                rp => rp.RoleId == adminRole.Id && rp.PermissionId == permission.Id);
            if (!already)
            {
                context.RolePermissions.Add(new RolePermission { RoleId = adminRole.Id, PermissionId = permission.Id });
                grantedAny = true;
            }
        }

        // Links are saved, and the message logged, only when at least one new grant was queued.
        if (grantedAny)
        {
            await context.SaveChangesAsync();
            logger.LogInformation("تمّ منح صلاحيات جديدة لدور {Role} تلقائياً.", RoleSaasAdmin);
        }
    }

    /// <summary>
    /// Creates the three roles when each is missing, each with a description.
    /// </summary>
    private static async Task SeedRolesAsync(RoleManager<AppRole> roleManager, ILogger logger)
    {
        AppRole[] roles =
        [
            new AppRole(RoleSaasAdmin)       { Description = "مدير منصّة SaaS — صلاحيات كاملة" },
            new AppRole(RoleStationOperator) { Description = "مشغّل المحطة — إدخال وتشغيل" },
            new AppRole(RolePartnerViewer)   { Description = "شريك — قراءة التقارير والأرباح فقط" },
        ];

        foreach (var role in roles)
        {
            // Roles that already exist are left as they are, so their descriptions are not
            // updated.
            if (await roleManager.RoleExistsAsync(role.Name!)) continue;

            // Only a successful creation is logged; a failed result is neither logged nor thrown
            // here.
            var result = await roleManager.CreateAsync(role);
            if (result.Succeeded)
                logger.LogInformation("إنشاء دور: {Role}", role.Name);
        }
    }

    private static async Task SeedPermissionsAsync(
        AppDbContext context, RoleManager<AppRole> roleManager, ILogger logger)
    {
        // Same add-only insert as in EnsureNewPermissionsGrantedToAdminAsync, with one debug line
        // per added code.
        foreach (var (code, desc, module) in DefaultPermissions)
        {
            if (await context.Permissions.AnyAsync(p => p.Code == code)) continue;
            context.Permissions.Add(new AppPermission { Code = code, Description = desc, Module = module });
            logger.LogDebug("إضافة صلاحية: {Code}", code);
        }

        // Saved here so the permission lookups below, which query the database, can find the new
        // rows.
        await context.SaveChangesAsync();

        // SaasAdmin gets every permission
        var adminRole = await roleManager.FindByNameAsync(RoleSaasAdmin);
        // SaasAdmin is linked to every code in DefaultPermissions that has a stored permission.
        if (adminRole != null)
        {
            foreach (var (code, _, _) in DefaultPermissions)
            {
                var permission = await context.Permissions.FirstOrDefaultAsync(p => p.Code == code);
                if (permission == null) continue;

                var already = await context.RolePermissions.AnyAsync(
                    rp => rp.RoleId == adminRole.Id && rp.PermissionId == permission.Id);
                // Links queued here are not saved in this method; the final SaveChangesAsync in
                // SeedAsync writes them.
                if (!already)
                    context.RolePermissions.Add(new RolePermission { RoleId = adminRole.Id, PermissionId = permission.Id });
            }
        }

        // PartnerViewer gets read-only access to profits and reports
        var partnerRole = await roleManager.FindByNameAsync(RolePartnerViewer);
        if (partnerRole != null)
        {
            // Partner viewers get only these two read codes; codes without a stored permission are
            // skipped.
            string[] partnerCodes = ["Partner.ViewProfits", "Report.View"];
            foreach (var code in partnerCodes)
            {
                var permission = await context.Permissions.FirstOrDefaultAsync(p => p.Code == code);
                if (permission == null) continue;

                var already = await context.RolePermissions.AnyAsync(
                    rp => rp.RoleId == partnerRole.Id && rp.PermissionId == permission.Id);
                if (!already)
                    context.RolePermissions.Add(new RolePermission { RoleId = partnerRole.Id, PermissionId = permission.Id });
            }
        }
    }

    private static async Task SeedAdminUserAsync(
        UserManager<AppUser> userManager, ILogger logger, string adminPassword)
    {
        const string adminEmail = "admin@fuelstation.local";

        // If a user with this e-mail already exists, the method returns and the supplied password
        // is not used.
        if (await userManager.FindByEmailAsync(adminEmail) != null) return;

        var admin = new AppUser
        {
            UserName       = adminEmail,
            Email          = adminEmail,
            FullName       = "مدير النظام",
            EmailConfirmed = true
        };

        // UserManager checks the password against the configured Identity rules. A rejected
        // password yields a failed result rather than an exception.
        var result = await userManager.CreateAsync(admin, adminPassword);
        if (result.Succeeded)
        {
            // Depends on SeedRolesAsync having created SaasAdmin earlier in the same run.
            await userManager.AddToRoleAsync(admin, RoleSaasAdmin);
            logger.LogInformation("تم إنشاء حساب المدير: {Email}", adminEmail);
        }
        else
        {
            // On failure every Identity error code and description is logged and nothing is
            // thrown, so the remaining seed steps still run.
            foreach (var error in result.Errors)
                logger.LogError("خطأ إنشاء المدير: {Code} - {Desc}", error.Code, error.Description);
        }
    }

    private static async Task SeedFuelDataAsync(AppDbContext context, ILogger logger)
    {
        // This literal is the lookup key for the fuel type; SeedFuelPriceAsync searches for the
        // same text, so both must match.
        const string regularPetrol = "بنزين عادي";

        var fuelType = await context.FuelTypes.FirstOrDefaultAsync(f => f.Name == regularPetrol);
        if (fuelType == null)
        {
            fuelType = new FuelType { Name = regularPetrol };
            context.FuelTypes.Add(fuelType);
            await context.SaveChangesAsync();
            logger.LogInformation("إضافة نوع وقود: بنزين عادي");
        }

        // The tank is matched by fuel type alone, so any existing tank for this fuel type at any
        // station counts.
        var tank = await context.Tanks.FirstOrDefaultAsync(t => t.FuelTypeId == fuelType.Id);
        if (tank == null)
        {
            // The tank goes to the first station returned. With no station the method returns, so
            // neither a tank nor pumps are created.
            var station = await context.Stations.FirstOrDefaultAsync();
            if (station == null) return;

            // Capacity is 100000 and Stock starts at 0.
            tank = new Tank
            {
                StationId  = station.Id,
                FuelTypeId = fuelType.Id,
                Capacity   = 100000m,
                Stock      = 0m
            };
            context.Tanks.Add(tank);
            await context.SaveChangesAsync();
            logger.LogInformation("إضافة خزان بنزين عادي (100,000 لتر)");
        }

        // Pumps are added only when the tank has none, so a tank that already has one pump gets no
        // more.
        if (!await context.Pumps.AnyAsync(p => p.TankId == tank.Id))
        {
            // Creates four pumps whose codes are a fixed prefix followed by 1, 2, 3 and 4.
            for (var i = 1; i <= 4; i++)
                context.Pumps.Add(new Pump { TankId = tank.Id, Code = $"ع{i}" });

            await context.SaveChangesAsync();
            logger.LogInformation("إضافة 4 عدادات لخزان البنزين العادي");
        }
    }

    private static async Task SeedFuelPriceAsync(AppDbContext context, ILogger logger)
    {
        // Uses the first open cycle found, which on a fresh database is the one SeedStationAsync
        // just created.
        var cycle = await context.AccountingCycles.FirstOrDefaultAsync(c => c.Status == CycleStatus.Open);
        if (cycle == null) return;

        // Without the fuel type from SeedFuelDataAsync there is nothing to price, so the method
        // returns.
        var fuelType = await context.FuelTypes.FirstOrDefaultAsync(f => f.Name == "بنزين عادي");
        if (fuelType == null) return;

        // Skips the insert when a price for this cycle and fuel type already exists.
        if (await context.FuelPrices.AnyAsync(p => p.CycleId == cycle.Id && p.FuelTypeId == fuelType.Id)) return;

        // Sets a sell price of 450 for the fuel type in that cycle.
        context.FuelPrices.Add(new FuelPrice
        {
            CycleId    = cycle.Id,
            FuelTypeId = fuelType.Id,
            SellPrice  = 450m
        });
        await context.SaveChangesAsync();
        logger.LogInformation("إضافة سعر بنزين عادي: 450 دينار");
    }
}
