/*
 * Starts the WPF application by building a generic host with layered JSON configuration and the
 * application, infrastructure, update-check and view-model services, then starting it. Startup
 * then runs in a fixed order: database seeding and station lookup, one daily auto backup, and the
 * license check. A database or license-check exception shows a message, calls Shutdown(1) and ends
 * startup, while a backup failure is only logged. A login loop then shows a modal login window and
 * then a modal main window, and repeats only when the main view model raises a logout.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using FuelStation.Application;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Licensing;
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure;
using FuelStation.Infrastructure.Identity;
using FuelStation.Infrastructure.Maintenance;
using FuelStation.Infrastructure.Persistence;
using FuelStation.Infrastructure.StationContext;
using FuelStationSystem.Common;
using FuelStationSystem.Services;
using FuelStationSystem.ViewModels;
using FuelStationSystem.ViewModels.Accounting;
using FuelStationSystem.ViewModels.Admin;
using FuelStationSystem.ViewModels.Dashboard;
using FuelStationSystem.ViewModels.Documents;
using FuelStationSystem.ViewModels.Fuel;
using FuelStationSystem.ViewModels.Licensing;
using FuelStationSystem.ViewModels.Reports;
using FuelStationSystem.ViewModels.Settings;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FuelStationSystem;

public partial class App : global::System.Windows.Application
{
    /// <summary>
    /// Assigned once in OnStartup and stopped and disposed in OnExit; the helper methods use it
    /// with the null-forgiving operator because they run only after it is built.
    /// </summary>
    private IHost? _host;

    /// <summary>
    /// ShowDialog below runs a nested message loop, so this method stays inside the do/while until
    /// each modal window closes.
    /// </summary>
    protected override async void OnStartup(global::System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(cfg =>
            {
                // Relative JSON paths resolve against the executable's folder rather than the
                // working directory.
                cfg.SetBasePath(global::System.AppContext.BaseDirectory);
                // Later sources override earlier keys: appsettings.Local.json overrides
                // appsettings.json, and the cloud-sync file overrides both. Every file is
                // optional, so a missing file is not an error.
                cfg.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                cfg.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: true);
                cfg.AddJsonFile(CloudSyncConfigFile.FilePath, optional: true, reloadOnChange: true);
            })
            .ConfigureServices((ctx, services) =>
            {
                services.AddApplication();
                // Receives the merged configuration from the three JSON files plus the default
                // host sources.
                services.AddInfrastructureLocal(ctx.Configuration);
                // The rules saved on the settings page (security.json) replace the defaults above.
                services.PostConfigure<IdentityOptions>(opts => SecuritySettings.Load().ApplyTo(opts));

                // Named client for IHttpClientFactory. The GitHub API requires a User-Agent
                // header, and the 10-second timeout keeps an update check from hanging.
                services.AddHttpClient("GitHubUpdate", client =>
                {
                    client.BaseAddress = new global::System.Uri("https://api.github.com/");
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("FuelStationSystem-UpdateChecker");
                    client.DefaultRequestHeaders.Accept.Add(
                        new global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
                    client.Timeout = global::System.TimeSpan.FromSeconds(10);
                });
                services.AddSingleton<IUpdateCheckService, GitHubUpdateCheckService>();

                // ViewModels — Fuel
                services.AddTransient<DashboardViewModel>();
                // Transient registrations give a new instance per resolution, and
                // BuildMainWindowViewModel resolves each page once per login, so every session
                // after a logout gets fresh view models.
                services.AddTransient<FuelTypesViewModel>();
                services.AddTransient<TanksViewModel>();
                services.AddTransient<PumpsViewModel>();
                services.AddTransient<PumpReadingsViewModel>();
                services.AddTransient<FuelPricesViewModel>();
                services.AddTransient<FuelPurchasesViewModel>();
                services.AddTransient<FreeLitersViewModel>();
                // ViewModels — Accounting
                services.AddTransient<CyclesViewModel>();
                services.AddTransient<CloseCycleViewModel>();
                services.AddTransient<DistributionViewModel>();
                services.AddTransient<PartnersViewModel>();
                services.AddTransient<FinancialEntriesViewModel>();
                services.AddTransient<EmployeesViewModel>();
                // ViewModels — Documents
                services.AddTransient<DocumentsViewModel>();
                // ViewModels — Settings
                services.AddTransient<SyncSettingsViewModel>();
                services.AddTransient<SettingsViewModel>();
                // ViewModels — Shell
                services.AddTransient<MainWindowViewModel>();
                services.AddTransient<MainWindow>();
                // ViewModels — Admin
                services.AddTransient<UsersViewModel>();
                services.AddTransient<MobileUsersViewModel>();
                services.AddTransient<RolesViewModel>();
                services.AddTransient<PluginsViewModel>();
                // ViewModel المصادقة
                services.AddTransient<LoginViewModel>();

                // خدمة التحديث
                services.AddSingleton<UpdateService>();
            })
            .ConfigureLogging(logging =>
            {
                // Removes the default providers so log output goes only to the console and debug
                // sinks.
                logging.ClearProviders();
                logging.AddConsole();
                logging.AddDebug();
            })
            .Build();

        // Starts hosted services before any scope is created or the database is touched.
        await _host.StartAsync();

        // Guid.Empty means InitializeDatabaseAsync already showed an error and called Shutdown(1),
        // so startup stops here.
        var stationId = await InitializeDatabaseAsync();
        if (stationId == Guid.Empty)
            return;

        // تنفيذ النسخ الاحتياطي اليومي التلقائي مرة واحدة عند بدء التشغيل (إن لم يُنفَّذ اليوم).
        await RunDailyAutoBackupAsync();

        // فحص الترخيص قبل عرض أي واجهة.
        if (!await CheckLicenseAsync(stationId))
            return;

        // Each window pass creates its own scopes from this factory, so scoped services are built
        // per login session.
        var scopeFactory = _host.Services.GetRequiredService<IServiceScopeFactory>();

        // حلقة تسجيل الدخول: تعرض LoginWindow ثم MainWindow
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // With OnExplicitShutdown, closing the login window or the main window does not end the
        // app by itself; every exit path calls Shutdown explicitly.
        bool logoutRequested;
        do
        {
            // Reset on each pass, so only a logout raised in this session repeats the loop;
            // closing the main window any other way falls through to Shutdown(0).
            logoutRequested = false;

            // --- نافذة تسجيل الدخول ---
            using var loginScope = scopeFactory.CreateScope();
            // loginScope is disposed at the end of each loop pass, so the login view model lasts
            // one session.
            var loginVm = loginScope.ServiceProvider.GetRequiredService<LoginViewModel>();
            var loginWindow = new LoginWindow { DataContext = loginVm };
            bool loginSuccess = false;
            // The flag is set before Close so it is already true when ShowDialog returns; closing
            // the window any other way leaves it false.
            loginVm.LoginSucceeded += _ => { loginSuccess = true; loginWindow.Close(); };
            loginWindow.ShowDialog();

            if (!loginSuccess)
            {
                // Required because of OnExplicitShutdown; otherwise the process would keep running
                // with no window.
                Shutdown(0);
                return;
            }

            // --- نافذة البرنامج الرئيسية ---
            var mainVm = BuildMainWindowViewModel(scopeFactory, stationId, loginVm.LoggedInUserName, loginVm.LoggedInRole);
            // Built in a helper that uses its own scope, with the user name and role taken from
            // the login view model.
            var mainWindow = new MainWindow { DataContext = mainVm };
            // The flag is set before Close so the while condition sees it once ShowDialog returns;
            // the user service is resolved from the root provider, not from a session scope.
            mainVm.LogoutRequested += () => { logoutRequested = true; _host.Services.GetRequiredService<CurrentUserService>().SignOut(); mainWindow.Close(); };
            // Points Application.MainWindow at the current session's window, which is replaced on
            // each login.
            MainWindow = mainWindow;
            mainWindow.ShowDialog();

        } while (logoutRequested);

        // Reached when the main window closes without a logout.
        Shutdown(0);
    }

    /// <summary>
    /// The null check covers an exit before the host was built; the host is stopped before it is
    /// disposed.
    /// </summary>
    protected override async void OnExit(global::System.Windows.ExitEventArgs e)
    {
        if (_host is not null)
        {
            await _host.StopAsync();
            _host.Dispose();
        }
        base.OnExit(e);
    }

    /// <summary>
    /// يهيّئ قاعدة البيانات ويعيد معرّف المحطة الافتراضية.
    /// </summary>
    private async Task<Guid> InitializeDatabaseAsync()
    {
        // This scope is disposed when the method returns, so the station context below is taken
        // from the root provider to keep the id available afterwards.
        using var scope = _host!.Services.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<App>>();

        try
        {
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<AppRole>>();

            // البذر: الأدوار + مستخدم admin الافتراضي + محطة افتراضية إن لم توجد.
            await DbSeeder.SeedAsync(context, userManager, roleManager, logger, "<DEFAULT_ADMIN_PASSWORD>");

            logger.LogInformation("قاعدة البيانات جاهزة.");

            // No ordering is applied, so with several stations the one returned depends on the
            // database.
            var station = await context.Stations.FirstOrDefaultAsync();
            if (station is null)
            {
                logger.LogWarning("لا توجد محطة في قاعدة البيانات!");
                MessageBox.Show("لا توجد محطة مُعرَّفة في قاعدة البيانات.", "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // Exit code 1 marks the failure, and Guid.Empty tells OnStartup to stop.
                Shutdown(1);
                return Guid.Empty;
            }

            // تهيئة المحطة الحالية في singleton LocalStationContext
            var stationCtx = _host.Services.GetRequiredService<LocalStationContext>();
            // Must run before any view model reads the station context; the login loop starts only
            // after this method returns.
            stationCtx.Initialize(station.Id);

            logger.LogInformation("المحطة الحالية: {Name} ({Id})", station.Name, station.Id);
            return station.Id;
        }
        catch (Exception ex)
        {
            // Any exception from resolving services, seeding or the station query ends here, with
            // the same Guid.Empty result.
            logger.LogCritical(ex, "فشل تهيئة قاعدة البيانات!");
            MessageBox.Show($"خطأ في تهيئة قاعدة البيانات:\n{ex.Message}", "خطأ حرج",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return Guid.Empty;
        }
    }

    /// <summary>
    /// ينفّذ النسخ الاحتياطي اليومي التلقائي مرة واحدة عند بدء التشغيل.
    /// </summary>
    private async Task RunDailyAutoBackupAsync()
    {
        try
        {
            // The scope and services are resolved inside the try, so a resolution failure is also
            // caught and only logged.
            using var scope = _host!.Services.CreateScope();
            var backupService = scope.ServiceProvider.GetRequiredService<IDatabaseBackupService>();
            var logger = scope.ServiceProvider.GetRequiredService<ILogger<App>>();
            // A null result means no backup was made on this run, so nothing is logged.
            var result = await backupService.RunDailyAutoBackupIfNeededAsync();
            if (result is not null)
                logger.LogInformation("تم إنشاء نسخة احتياطية يومية تلقائية: {Path}", result.FilePath);
        }
        catch (Exception ex)
        {
            // أي خطأ في النسخ الاحتياطي لا يُفشل بدء التشغيل.
            var logger = _host?.Services.GetService<ILogger<App>>();
            // The try-block logger is out of scope here, so it is resolved again with GetService
            // and null-conditional calls.
            logger?.LogWarning(ex, "تعذّر تنفيذ النسخ الاحتياطي التلقائي اليومي.");
        }
    }

    /// <summary>
    /// يُنشئ الفترة التجريبية (6 أشهر) إن لم تكن موجودة، ثم يتحقق من الترخيص.
    /// في وضع القراءة فقط تستمر الواجهة بالعمل للاطلاع، وتُحظر عمليات الحفظ والتعديل.
    /// </summary>
    private async Task<bool> CheckLicenseAsync(Guid stationId)
    {
        // Resolved outside the try, from the root provider; the same interface is later passed to
        // LicenseViewModel and MainWindowViewModel.
        var guardState = _host!.Services.GetRequiredService<ILicenseGuardState>();
        try
        {
            using var scope = _host.Services.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<global::MediatR.IMediator>();
            // إنشاء الفترة التجريبية عند أول تشغيل
            await mediator.Send(new InitializeTrialCommand(stationId));
            // Read after the trial command, so a first run sees the trial it just created.
            var license = await mediator.Send(new GetLicenseStatusQuery(stationId));

            // A null license counts as invalid.
            bool isValid = license is not null && license.IsValid;
            // The guard state is recorded before any window opens.
            guardState.Update(isValid);

            if (!isValid)
            {
                // An activated but invalid license gets the renewal text; a null or
                // never-activated license gets the trial-expired text.
                string msg = license?.IsActivated == true
                    ? "انتهت صلاحية الترخيص.\nسيعمل البرنامج للقراءة فقط ولا يمكن حفظ أي تعديل حتى التجديد.\nافتح صفحة \"الترخيص\" من القائمة الجانبية لتجديده."
                    : "انتهت فترة التجربة المجانية (6 أشهر).\nسيعمل البرنامج للقراءة فقط ولا يمكن حفظ أي تعديل حتى التفعيل.\nافتح صفحة \"الترخيص\" من القائمة الجانبية لتفعيله.";
                MessageBox.Show(msg, "الترخيص منتهٍ — وضع القراءة فقط",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Returns true even when the license is invalid, so the app continues in read-only
            // mode; only an exception returns false and stops startup.
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"خطأ في فحص الترخيص:\n{ex.Message}", "خطأ",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1, and the false result makes OnStartup return before the login loop.
            Shutdown(1);
            return false;
        }
    }

    /// <summary>
    /// Resolves each page view model once from a single new scope. LicenseViewModel and
    /// ReportsViewModel are built directly with the scope factory and station id, and the user name
    /// and role default to empty strings.
    /// </summary>
    private static MainWindowViewModel BuildMainWindowViewModel(
        IServiceScopeFactory scopeFactory, Guid stationId,
        string currentUserName = "", string currentUserRole = "")
    {
        using var scope = scopeFactory.CreateScope();
        var sp = scope.ServiceProvider;

        return new MainWindowViewModel(
            // Fuel
            sp.GetRequiredService<FuelTypesViewModel>(),
            sp.GetRequiredService<TanksViewModel>(),
            sp.GetRequiredService<PumpsViewModel>(),
            sp.GetRequiredService<PumpReadingsViewModel>(),
            sp.GetRequiredService<FuelPricesViewModel>(),
            sp.GetRequiredService<FuelPurchasesViewModel>(),
            sp.GetRequiredService<FreeLitersViewModel>(),
            // Dashboard
            sp.GetRequiredService<DashboardViewModel>(),
            // Accounting
            sp.GetRequiredService<CyclesViewModel>(),
            sp.GetRequiredService<CloseCycleViewModel>(),
            sp.GetRequiredService<DistributionViewModel>(),
            sp.GetRequiredService<PartnersViewModel>(),
            sp.GetRequiredService<FinancialEntriesViewModel>(),
            sp.GetRequiredService<EmployeesViewModel>(),
            // Documents
            sp.GetRequiredService<DocumentsViewModel>(),
            // Settings
            sp.GetRequiredService<SettingsViewModel>(),
            new LicenseViewModel(scopeFactory, stationId, sp.GetRequiredService<ILicenseGuardState>()),
            new ReportsViewModel(scopeFactory, stationId),

            // Admin
            sp.GetRequiredService<UsersViewModel>(),
            sp.GetRequiredService<MobileUsersViewModel>(),
            sp.GetRequiredService<RolesViewModel>(),
            sp.GetRequiredService<PluginsViewModel>(),
            sp.GetRequiredService<ICurrentUserService>(),
            sp.GetRequiredService<ILicenseGuardState>(),
            currentUserName,
            currentUserRole);
    }
}
