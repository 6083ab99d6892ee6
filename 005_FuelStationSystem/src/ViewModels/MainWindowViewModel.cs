/*
 * Drives the main window shell: it receives every page view model through its constructor, exposes
 * a navigation command per page, and swaps CurrentView and ActiveNav when one runs, asking the new
 * page to load. The page visibility flags are computed once from the current user's permission
 * codes. A license guard drives IsReadOnlyMode, updated on the WPF dispatcher whenever the guard
 * reports a change. The cycle-closing screen is reached only through CyclesViewModel's
 * CloseRequested event and returns to Cycles when its CycleClosedSuccessfully event fires. Logout
 * raises LogoutRequested only after the user confirms in a message box.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStationSystem.Common;
using FuelStationSystem.ViewModels.Accounting;
using FuelStationSystem.ViewModels.Admin;
using FuelStationSystem.ViewModels.Dashboard;
using FuelStationSystem.ViewModels.Documents;
using FuelStationSystem.ViewModels.Fuel;
using FuelStationSystem.ViewModels.Licensing;
using FuelStationSystem.ViewModels.Reports;
using FuelStationSystem.ViewModels.Settings;

namespace FuelStationSystem.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each page view model is held for the window's lifetime, so the same instance is shown again
    /// on every visit, with its LoadCommand re-run by Navigate.
    /// </summary>
    private readonly FuelTypesViewModel _fuelTypes;
    private readonly TanksViewModel _tanks;
    private readonly PumpsViewModel _pumps;
    private readonly PumpReadingsViewModel _pumpReadings;
    private readonly FuelPricesViewModel _fuelPrices;
    private readonly FuelPurchasesViewModel _fuelPurchases;
    private readonly FreeLitersViewModel _freeLiters;
    private readonly CyclesViewModel _cycles;
    /// <summary>
    /// There is no navigation command for this page; it is shown only from the CloseRequested
    /// handler, with the chosen cycle's id.
    /// </summary>
    private readonly CloseCycleViewModel _closeCycle;
    private readonly DistributionViewModel _distribution;
    private readonly PartnersViewModel _partners;
    private readonly FinancialEntriesViewModel _financialEntries;
    private readonly EmployeesViewModel _employees;
    private readonly DashboardViewModel _dashboard;
    private readonly UsersViewModel _users;
    private readonly MobileUsersViewModel _mobileUsers;
    private readonly RolesViewModel _roles;
    private readonly PluginsViewModel _plugins;
    private readonly DocumentsViewModel _documents;
    private readonly SettingsViewModel _settings;
    private readonly LicenseViewModel _license;
    private readonly ReportsViewModel _reports;

    /// <summary>
    /// Not initialized here; the constructor's final Navigate call always assigns it before the
    /// window can read it.
    /// </summary>
    private object _currentView;
    /// <summary>
    /// Overwritten by the constructor's first navigation, which picks either "License" or
    /// "Dashboard".
    /// </summary>
    private string _activeNav = "Dashboard";
    private readonly ILicenseGuardState _licenseGuard;
    private bool _isReadOnlyMode;

    /// <summary>
    /// Holds one of the page view models and changes only through Navigate.
    /// </summary>
    public object CurrentView { get => _currentView; private set => SetProperty(ref _currentView, value); }
    /// <summary>
    /// Holds the key passed to Navigate, for example "Cycles". While a cycle is being closed it is
    /// "CloseCycle", which no navigation command uses.
    /// </summary>
    public string ActiveNav { get => _activeNav; private set => SetProperty(ref _activeNav, value); }
    public string CurrentUserName { get; }
    public string CurrentUserRole { get; }

    /// <summary>True when the app runs without a valid license.</summary>
    public bool IsReadOnlyMode
    {
        // Starts as the negation of the license guard's IsValid and follows the guard's Changed
        // event afterwards.
        get => _isReadOnlyMode;
        private set => SetProperty(ref _isReadOnlyMode, value);
    }

    // Master-level navigation gates — driven by the current user's permissions.
    public bool CanSeeFuelTypes          { get; }
    /// <summary>
    /// Every flag is read-only and computed once in the constructor, so permission changes after
    /// login take effect only with a new instance.
    /// </summary>
    public bool CanSeeTanks              { get; }
    public bool CanSeePumps              { get; }
    public bool CanSeePumpReadings       { get; }
    public bool CanSeeFuelPrices         { get; }
    public bool CanSeeFuelPurchases      { get; }
    public bool CanSeeFreeLiters         { get; }
    public bool CanSeeCycles             { get; }
    public bool CanSeeDistribution       { get; }
    public bool CanSeePartners           { get; }
    public bool CanSeeFinancialEntries   { get; }
    public bool CanSeeEmployees          { get; }
    public bool CanSeeDocuments          { get; }
    public bool CanSeeSettings           { get; }
    public bool CanSeeLicense            { get; }
    public bool CanSeeReports            { get; }
    public bool CanSeeUsers              { get; }
    public bool CanSeeMobileUsers        { get; }
    public bool CanSeeRoles              { get; }
    public bool CanSeePlugins            { get; }

    /// <summary>
    /// Raised only when the user answers Yes in the logout confirmation.
    /// </summary>
    public event Action? LogoutRequested;
    public RelayCommand LogoutCommand { get; }

    /// <summary>
    /// Each command calls Navigate with a fixed page key and its view model, which makes that page
    /// the current view and loads it.
    /// </summary>
    public RelayCommand NavFuelTypesCommand       { get; }
    public RelayCommand NavTanksCommand           { get; }
    public RelayCommand NavPumpsCommand           { get; }
    public RelayCommand NavPumpReadingsCommand    { get; }
    public RelayCommand NavFuelPricesCommand      { get; }
    public RelayCommand NavFuelPurchasesCommand   { get; }
    public RelayCommand NavFreeLitersCommand      { get; }
    public RelayCommand NavDashboardCommand       { get; }
    public RelayCommand NavCyclesCommand          { get; }
    public RelayCommand NavDistributionCommand    { get; }
    public RelayCommand NavPartnersCommand        { get; }
    public RelayCommand NavFinancialEntriesCommand { get; }
    public RelayCommand NavEmployeesCommand       { get; }
    public RelayCommand NavUsersCommand           { get; }
    public RelayCommand NavMobileUsersCommand    { get; }
    public RelayCommand NavRolesCommand           { get; }
    public RelayCommand NavPluginsCommand         { get; }
    public RelayCommand NavDocumentsCommand       { get; }
    public RelayCommand NavSettingsCommand        { get; }
    public RelayCommand NavLicenseCommand         { get; }
    public RelayCommand NavReportsCommand         { get; }

    /// <summary>
    /// The name and role strings are copied as given and are not read from currentUser, which only
    /// supplies permission checks. At the end it navigates to License when the app is read-only and
    /// the user may see that page; otherwise it opens the Dashboard, even in read-only mode.
    /// </summary>
    public MainWindowViewModel(
        FuelTypesViewModel fuelTypes,
        TanksViewModel tanks,
        PumpsViewModel pumps,
        PumpReadingsViewModel pumpReadings,
        FuelPricesViewModel fuelPrices,
        FuelPurchasesViewModel fuelPurchases,
        FreeLitersViewModel freeLiters,
        DashboardViewModel dashboard,
        CyclesViewModel cycles,
        CloseCycleViewModel closeCycle,
        DistributionViewModel distribution,
        PartnersViewModel partners,
        FinancialEntriesViewModel financialEntries,
        EmployeesViewModel employees,
        DocumentsViewModel documents,
        SettingsViewModel settings,
        LicenseViewModel license,
        ReportsViewModel reports,
        UsersViewModel users,
        MobileUsersViewModel mobileUsers,
        RolesViewModel roles,
        PluginsViewModel plugins,
        ICurrentUserService currentUser,
        ILicenseGuardState licenseGuard,
        string currentUserName = "",
        string currentUserRole = "")
    {
        _fuelTypes = fuelTypes;
        _tanks = tanks;
        _pumps = pumps;
        _pumpReadings = pumpReadings;
        _fuelPrices = fuelPrices;
        _fuelPurchases = fuelPurchases;
        _freeLiters = freeLiters;
        _dashboard = dashboard;
        _cycles = cycles;
        _closeCycle = closeCycle;
        _distribution = distribution;
        _partners = partners;
        _financialEntries = financialEntries;
        _employees = employees;
        _documents = documents;
        _settings = settings;
        _license = license;
        _reports = reports;
        _users = users;
        _mobileUsers = mobileUsers;
        _roles = roles;
        _plugins = plugins;
        CurrentUserName = currentUserName;
        CurrentUserRole = currentUserRole;
        _licenseGuard = licenseGuard;

        // The handler applies the new state with Dispatcher.Invoke, which blocks the raising
        // thread until the UI thread has set it. It skips the update when Application.Current is
        // null.
        IsReadOnlyMode = !_licenseGuard.IsValid;
        _licenseGuard.Changed += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                IsReadOnlyMode = !_licenseGuard.IsValid);

        // Several flags share one code: FuelTypes, Tanks and FuelPrices all use "Fuel.Read", Users
        // and Roles use "User.Manage", and Settings and License use "Settings.Manage".
        CanSeeFuelTypes        = currentUser.HasPermission("Fuel.Read");
        CanSeeTanks            = currentUser.HasPermission("Fuel.Read");
        CanSeePumps            = currentUser.HasPermission("Pump.Read");
        CanSeePumpReadings     = currentUser.HasPermission("PumpReading.Enter");
        CanSeeFuelPrices       = currentUser.HasPermission("Fuel.Read");
        CanSeeFuelPurchases    = currentUser.HasPermission("FuelPurchase.Add");
        CanSeeFreeLiters       = currentUser.HasPermission("FreeLiters.Manage");
        CanSeeCycles           = currentUser.HasPermission("Cycle.Read");
        CanSeeDistribution     = currentUser.HasPermission("Distribution.Manage");
        CanSeePartners         = currentUser.HasPermission("Partner.Read");
        CanSeeFinancialEntries = currentUser.HasPermission("FinancialEntry.Manage");
        CanSeeEmployees        = currentUser.HasPermission("Employee.Read");
        CanSeeDocuments        = currentUser.HasPermission("Documents.Manage");
        CanSeeSettings         = currentUser.HasPermission("Settings.Manage");
        CanSeeLicense          = currentUser.HasPermission("Settings.Manage");
        CanSeeReports          = currentUser.HasPermission("Report.View");
        CanSeeUsers            = currentUser.HasPermission("User.Manage");
        CanSeeMobileUsers      = currentUser.HasPermission("MobileUsers.Manage");
        CanSeeRoles            = currentUser.HasPermission("User.Manage");
        CanSeePlugins          = currentUser.HasPermission("Plugins.Manage");

        // The confirmation is shown directly with a WPF MessageBox; answering No leaves the
        // session untouched.
        LogoutCommand = new RelayCommand(() =>
        {
            if (System.Windows.MessageBox.Show(
                    "هل تريد تسجيل الخروج؟", "تسجيل الخروج",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question)
                == System.Windows.MessageBoxResult.Yes)
            {
                LogoutRequested?.Invoke();
            }
        });

        // Initialize runs with the cycle's id before the page becomes current, and passing false
        // skips Navigate's load step.
        _cycles.CloseRequested += cycle =>
        {
            _closeCycle.Initialize(cycle.Id);
            Navigate("CloseCycle", _closeCycle, false);
        };

        // Goes back to the Cycles page with loading enabled, so the list is fetched again after a
        // close.
        _closeCycle.CycleClosedSuccessfully += () =>
        {
            Navigate("Cycles", _cycles);
        };

        // For example, Dashboard sets ActiveNav to "Dashboard", sets CurrentView to the shared
        // _dashboard instance, and runs its LoadCommand.
        NavDashboardCommand = new RelayCommand(() => Navigate("Dashboard", _dashboard));
        NavFuelTypesCommand = new RelayCommand(() => Navigate("FuelTypes", _fuelTypes));
        NavTanksCommand = new RelayCommand(() => Navigate("Tanks", _tanks));
        NavPumpsCommand = new RelayCommand(() => Navigate("Pumps", _pumps));
        NavPumpReadingsCommand = new RelayCommand(() => Navigate("PumpReadings", _pumpReadings));
        NavFuelPricesCommand = new RelayCommand(() => Navigate("FuelPrices", _fuelPrices));
        NavFuelPurchasesCommand = new RelayCommand(() => Navigate("FuelPurchases", _fuelPurchases));
        NavFreeLitersCommand = new RelayCommand(() => Navigate("FreeLiters", _freeLiters));
        NavCyclesCommand = new RelayCommand(() => Navigate("Cycles", _cycles));
        NavDistributionCommand = new RelayCommand(() => Navigate("Distribution", _distribution));
        NavPartnersCommand = new RelayCommand(() => Navigate("Partners", _partners));
        NavFinancialEntriesCommand = new RelayCommand(() => Navigate("FinancialEntries", _financialEntries));
        NavEmployeesCommand = new RelayCommand(() => Navigate("Employees", _employees));
        NavUsersCommand = new RelayCommand(() => Navigate("Users", _users));
        NavMobileUsersCommand = new RelayCommand(() => Navigate("MobileUsers", _mobileUsers));
        NavRolesCommand = new RelayCommand(() => Navigate("Roles", _roles));
        NavPluginsCommand = new RelayCommand(() => Navigate("Plugins", _plugins));
        NavDocumentsCommand = new RelayCommand(() => Navigate("Documents", _documents));
        NavSettingsCommand = new RelayCommand(() => Navigate("Settings", _settings));
        NavLicenseCommand = new RelayCommand(() => Navigate("License", _license));
        NavReportsCommand = new RelayCommand(() => Navigate("Reports", _reports));

        // Read-only users land on the License activation page.
        if (IsReadOnlyMode && CanSeeLicense)
            Navigate("License", _license);
        else
            Navigate("Dashboard", _dashboard);
    }

    /// <summary>
    /// Sets ActiveNav and then CurrentView, and after that runs the page's LoadCommand with a null
    /// parameter. Each page type is matched separately to reach its LoadCommand. A new page needs
    /// its own case here, or it will be shown without loading.
    /// </summary>
    private void Navigate(string name, ViewModelBase vm, bool triggerLoad = true)
    {
        ActiveNav = name;
        CurrentView = vm;
        // With triggerLoad false, only the shown view and key change and no data is loaded.
        if (!triggerLoad) return;
        // Types with no case, such as CloseCycleViewModel, are shown without any load.
        switch (vm)
        {
            case DashboardViewModel v:              v.LoadCommand.Execute(null); break;
            case FuelTypesViewModel v:              v.LoadCommand.Execute(null); break;
            case TanksViewModel v:                  v.LoadCommand.Execute(null); break;
            case PumpsViewModel v:                  v.LoadCommand.Execute(null); break;
            case PumpReadingsViewModel v:           v.LoadCommand.Execute(null); break;
            case FuelPricesViewModel v:             v.LoadCommand.Execute(null); break;
            case FuelPurchasesViewModel v:          v.LoadCommand.Execute(null); break;
            case FreeLitersViewModel v:             v.LoadCommand.Execute(null); break;
            case CyclesViewModel v:                 v.LoadCommand.Execute(null); break;
            case DistributionViewModel v:           v.LoadCommand.Execute(null); break;
            case PartnersViewModel v:               v.LoadCommand.Execute(null); break;
            case FinancialEntriesViewModel v:       v.LoadCommand.Execute(null); break;
            case EmployeesViewModel v:              v.LoadCommand.Execute(null); break;
            case DocumentsViewModel v:              v.LoadCommand.Execute(null); break;
            case SettingsViewModel v:               v.LoadCommand.Execute(null); break;
            case LicenseViewModel v:                v.LoadCommand.Execute(null); break;
            case ReportsViewModel v:                v.LoadCommand.Execute(null); break;
            case UsersViewModel v:                  v.LoadCommand.Execute(null); break;
            case MobileUsersViewModel v:            v.LoadCommand.Execute(null); break;
            case RolesViewModel v:                  v.LoadCommand.Execute(null); break;
            case PluginsViewModel v:                v.LoadCommand.Execute(null); break;
        }
    }
}
