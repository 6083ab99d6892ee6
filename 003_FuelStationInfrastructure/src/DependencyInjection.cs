using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure.Licensing;
using FuelStation.Infrastructure.Identity;
using FuelStation.Infrastructure.Maintenance;
using FuelStation.Infrastructure.Modules;
using FuelStation.Infrastructure.Persistence;
using FuelStation.Infrastructure.Persistence.Master;
using FuelStation.Infrastructure.Persistence.Tenant;
using FuelStation.Infrastructure.Scheduling;
using FuelStation.Infrastructure.StationContext;
using FuelStation.Infrastructure.Sync;
using FuelStation.Shared.Plugins;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace FuelStation.Infrastructure;

public static class DependencyInjection
{
    // ==================== وضع النظام المحلي (المحطة) ====================
    public static IServiceCollection AddInfrastructureLocal(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The local SQLite path falls back to a folder under the user's application data;
        // ChangeLogSequenceProvider repeats the same fallback, so both must change together or
        // sequences will be read from a different file.
        var dbPath = configuration["Database:LocalPath"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "FuelStationSystem", "fuel.db");
        // SQLite creates the database file but not its folder, so the directory must exist before
        // the first connection opens.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        // ==================== توقيع الإضافات ====================
        // مجلد الإضافات — قيمة ثابتة لطيلة عمر العملية (مرة واحدة فقط، لتفادي التكرار المزدوج).
        var pluginsDir = configuration["Plugins:Directory"]
            ?? Path.Combine(AppContext.BaseDirectory, "plugins");

        // مخزن الثقة للناشرين الموثوقين (trusted-publishers.json). يجب تسجيله قبل ModuleLoader لأخذه بالحقن.
        services.AddSingleton(sp => new PluginTrustStore(
            configuration["Plugins:TrustListPath"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "FuelStationSystem", "trusted-publishers.json"),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PluginTrustStore>>()));

        // محمّل الإضافات — يستخدم مخزن الثقة للتحقق من النشر قبل تحميل أي DLL.
        services.AddSingleton(sp =>
        {
            // A missing key reads as false, so unsigned legacy plugins load only when this is
            // explicitly enabled.
            var allowLegacy = configuration.GetValue<bool>("Plugins:AllowUnsignedLegacyPlugins");
            return new ModuleLoader(
                pluginsDir,
                sp.GetRequiredService<PluginTrustStore>(),
                allowUnsignedLegacyPlugins: allowLegacy,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ModuleLoader>>());
        });

        // Plugins are loaded once, on first resolution of the module list, and the same list is
        // then reused for the process lifetime.
        services.AddSingleton<IEnumerable<IModule>>(sp => sp.GetRequiredService<ModuleLoader>().LoadAll());

        // ==================== مزامنة السحابة ====================
        // مزود تسلسل سجل التغييرات (محلي، يتفادى Database.SqlQuery الموصولة بسياق مؤقت).
        services.AddSingleton<IChangeLogSequenceProvider, ChangeLogSequenceProvider>();
        // خدمة النسخ الاحتياطي المحلي لقاعدة محطة SQLite.
        services.AddSingleton<IDatabaseBackupService, DatabaseBackupService>();

        // ==================== قاعدة البيانات المحلية (SQLite) ====================
        services.AddDbContext<AppDbContext>(opts =>
            opts.UseSqlite($"Data Source={dbPath}",
                sql => sql.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName)));
        // The interface maps to the same scoped instance as the concrete context, so changes made
        // through either are saved together.
        services.AddScoped<IAppDbContext>(sp => sp.GetRequiredService<AppDbContext>());

        // ==================== الهوية (ASP.NET Core Identity) ====================
        services.AddIdentityCore<AppUser>(opts =>
        {
            // Station accounts need at least eight characters including one symbol; the cloud
            // setup requires ten.
            opts.Password.RequiredLength = 8;
            opts.Password.RequireNonAlphanumeric = true;
            // Five failed sign-ins lock an account for ten minutes, and this also applies to newly
            // created users.
            opts.Lockout.AllowedForNewUsers = true;
            opts.Lockout.MaxFailedAccessAttempts = 5;
            opts.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(10);
        })
            .AddRoles<AppRole>()
            .AddEntityFrameworkStores<AppDbContext>()
            .AddDefaultTokenProviders();
        // Token providers (password reset) protect their tokens; the keys live beside the database.
        services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Path.GetDirectoryName(dbPath)!, "dp-keys")));

        // ==================== سياق المحطة المحلية ====================
        services.AddSingleton<LocalStationContext>();
        // The interface and the concrete type resolve to one shared singleton, so state set
        // through either is visible to both.
        services.AddSingleton<IStationContext>(sp => sp.GetRequiredService<LocalStationContext>());
        // خدمة الوردية الحالية (Current Cycle) من قاعدة المحطة المحلية.
        services.AddSingleton<ICurrentCycleService, LocalCurrentCycleService>();

        // ==================== حالة الترخيص المحلية ====================
        services.AddSingleton<ILicenseGuardState, LicenseGuardState>();

        // ==================== المستخدم الحالي ====================
        services.AddSingleton<CurrentUserService>();
        // Both registrations share one instance, so the user set by the login flow is the user
        // seen by consumers of the interface.
        services.AddSingleton<ICurrentUserService>(sp => sp.GetRequiredService<CurrentUserService>());

        // ==================== خدمات المزامنة (المحطة) ====================
        // ملاحظة: لا يُسجَّل IStationDbContextFactory في وضع المحطة.

        // خيارات المزامنة من قسم CloudSync، وعميل HTTP مسمّى بعنوان CloudSync:BaseUrl إن وُجد.
        services.Configure<SyncAgentOptions>(configuration.GetSection("CloudSync"));
        // Requests use a relative path against this base address; with no BaseUrl configured,
        // callers must send absolute URIs.
        services.AddHttpClient("CloudSync", client =>
        {
            var cloudBase = configuration["CloudSync:BaseUrl"];
            if (!string.IsNullOrWhiteSpace(cloudBase)) client.BaseAddress = new Uri(cloudBase);
            // Each sync request is abandoned after thirty seconds so a stalled cloud endpoint
            // cannot block the agent indefinitely.
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        services.AddSingleton<ISyncTokenProvider, SyncTokenProvider>();
        services.AddSingleton<ISyncStatusService, SyncStatusService>();
        services.AddSingleton<ISyncPushService, SyncPushService>();
        // The sync agent and the fuel auto-off job run in the background for as long as the host
        // is running.
        services.AddHostedService<SyncAgentService>();
        services.AddHostedService<FuelAutoOffHostedService>();

        return services;
    }

    // ==================== وضع النظام السحابي ====================
    // قاعدة مركزية مشتركة (SQL Server) لكل المحطات.
    public static IServiceCollection AddInfrastructureCloud(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The cloud host refuses to start without a master connection string rather than running
        // against no database.
        var masterConnectionString = configuration.GetConnectionString("MasterDb")
            ?? throw new InvalidOperationException("ConnectionStrings:MasterDb مطلوب لتشغيل واجهة السحابة.");

        // قاعدة البيانات المركزية (سياق ثابت)
        services.AddDbContext<MasterDbContext>(opts =>
            opts.UseSqlServer(masterConnectionString),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);

        // حماية مفاتيح تشفير بيانات الاعتماد: مجلد محلي قابل للتخصيص
        var keysPath = configuration["DataProtection:KeysPath"]
            ?? Path.Combine(AppContext.BaseDirectory, "dp-keys");
        // Keys are stored in this folder, so deleting it or pointing elsewhere makes credentials
        // protected earlier unreadable.
        Directory.CreateDirectory(keysPath);
        // The fixed application name lets several instances sharing this key folder decrypt each
        // other's protected data.
        services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(keysPath))
            .SetApplicationName("FuelStationCloud");

        // The per-station context factory is registered only in cloud mode; station mode relies on
        // its single local context.
        services.AddScoped<IStationDbContextFactory, StationDbContextFactory>();
        services.AddScoped<IStationCredentialService, StationCredentialService>();
        services.AddScoped<IStationProvisioningService, StationProvisioningService>();

        // تطبيق صافي التغييرات على قاعدة السحابة المشتركة
        services.AddScoped<IChangeApplyService, ChangeApplyService>();

        // مستخدم حالي سماحي لطبقة السحابة.
        services.AddSingleton<ICurrentUserService, PermissiveCurrentUserService>();

        // الهوية على قاعدة المركز
        services.AddIdentityCore<AppUser>(opts =>
        {
            // Cloud accounts require at least ten characters including a symbol, stricter than
            // station accounts.
            opts.Password.RequiredLength = 10;
            opts.Password.RequireNonAlphanumeric = true;
        })
            .AddRoles<AppRole>()
            .AddEntityFrameworkStores<MasterDbContext>()
            .AddDefaultTokenProviders();

        return services;
    }
}
