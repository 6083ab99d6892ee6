/*
 * Backs the login form: it checks the entered user name and password, then verifies them through
 * ASP.NET Core Identity's UserManager in a new DI scope. On success it loads the user's permission
 * codes through MediatR, signs the user into CurrentUserService and raises LoginSucceeded. Wrong
 * passwords are recorded with Identity, so repeated misses lock the account, and the form shows
 * how many attempts remain. With RememberMe set, the user name and a DPAPI-protected password are
 * saved as JSON under the roaming application data folder. The constructor reads that file back
 * into Username and SavedPassword.
 */
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure.Identity;
using FuelStationSystem.Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FuelStationSystem.ViewModels;

public class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// Used to create one scope per login attempt, so UserManager and the other scoped services are
    /// resolved fresh each time and disposed when the attempt ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    private string _username = "";
    private string _password = "";
    private string _errorMessage = "";
    private bool _isLoading;
    private bool _rememberMe;

    /// <summary>
    /// Editing either credential clears any shown error, so feedback from the last attempt goes
    /// away as soon as the user types.
    /// </summary>
    public string Username { get => _username; set { SetProperty(ref _username, value); ClearError(); } }
    public string Password { get => _password; set { SetProperty(ref _password, value); ClearError(); } }
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public bool RememberMe { get => _rememberMe; set => SetProperty(ref _rememberMe, value); }

    /// <summary>Full name of the logged-in user — available only after a successful login.</summary>
    public string LoggedInUserName { get; private set; } = "";
    /// <summary>First role of the logged-in user — available only after a successful login.</summary>
    public string LoggedInRole { get; private set; } = "";
    /// <summary>Saved plain password — available only after LoadSaved().</summary>
    public string SavedPassword { get; private set; } = "";

    /// <summary>
    /// Raised only after the password check, the sign-in into CurrentUserService and the save or
    /// delete of stored credentials have all finished.
    /// </summary>
    public event Action<AppUser>? LoginSucceeded;
    public AsyncRelayCommand LoginCommand { get; }

    public LoginViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoginCommand = new AsyncRelayCommand(LoginAsync);
        // LoadSaved swallows every read or parse error, so a missing or damaged credentials file
        // never stops the view model from being built.
        LoadSaved();
    }

    private async Task LoginAsync()
    {
        ErrorMessage = "";

        // Both required-field checks run before IsLoading is set, so these early returns never
        // leave the form in a loading state.
        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = "اسم المستخدم مطلوب.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "كلمة المرور مطلوبة.";
            return;
        }

        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();

            // Only the user name is trimmed; the password is checked exactly as typed.
            var user = await userManager.FindByNameAsync(Username.Trim());

            // Unknown and inactive users get the same message as a wrong password, and no failed
            // attempt is recorded for them.
            if (user == null || !user.IsActive)
            {
                ErrorMessage = "اسم المستخدم أو كلمة المرور غير صحيحة.";
                IsLoading = false;
                return;
            }

            // Lockout is checked before the password, so a locked account's password is not
            // verified. LockoutEnd is shown in local time as HH:mm, with a generic message when no
            // end time is set.
            if (await userManager.IsLockedOutAsync(user))
            {
                var lockEnd = user.LockoutEnd?.ToLocalTime();
                ErrorMessage = lockEnd.HasValue
                    ? $"الحساب مقفل حتى {lockEnd.Value:HH:mm}. حاول لاحقاً."
                    : "الحساب مقفل مؤقتاً. حاول لاحقاً.";
                IsLoading = false;
                return;
            }

            var passwordValid = await userManager.CheckPasswordAsync(user, Password);

            if (passwordValid)
            {
                // Clearing the failure count on success means earlier misses never add up toward a
                // later lockout.
                await userManager.ResetAccessFailedCountAsync(user);

                var roles = await userManager.GetRolesAsync(user);

                // The display name falls back from FullName to UserName, and then to an empty
                // string.
                LoggedInUserName = user.FullName.Length > 0 ? user.FullName : user.UserName ?? "";
                // Only the first role is kept, and a user with no roles gets an empty string.
                LoggedInRole     = roles.FirstOrDefault() ?? "";

                var mediator = scope.ServiceProvider.GetRequiredService<MediatR.IMediator>();
                var permissions = await mediator.Send(
                    new FuelStation.Application.Features.Users.GetUserPermissionCodesQuery(user.Id));

                var currentUser = scope.ServiceProvider.GetRequiredService<CurrentUserService>();
                currentUser.SignIn(user.Id, LoggedInUserName, permissions);

                // Persist or clear saved credentials based on RememberMe
                if (RememberMe)
                    SaveCredentials(Username.Trim(), Password);
                else
                    DeleteCredentials();

                // Handlers run inside the try block, so an exception they throw is caught below
                // and shown as an error message.
                LoginSucceeded?.Invoke(user);
            }
            else
            {
                await userManager.AccessFailedAsync(user);
                // AccessFailedAsync has already bumped AccessFailedCount. For example, with
                // MaxFailedAccessAttempts 5 and a count of 3, the user sees 2 attempts left. At the
                // limit it locks the account and resets the count to 0, so a locked user is told so.
                var remaining = await userManager.IsLockedOutAsync(user) ? 0
                    : userManager.Options.Lockout.MaxFailedAccessAttempts - user.AccessFailedCount;
                ErrorMessage = remaining > 0
                    ? $"كلمة المرور غير صحيحة. متبقي {remaining} محاولة."
                    : "الحساب مقفل الآن. حاول لاحقاً.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from Identity, MediatR or the credentials file ends up in ErrorMessage
            // through DescribeError.
            ErrorMessage = DescribeError(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ClearError() => ErrorMessage = "";

    // ---- Credential persistence ----

    private static string CredPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FuelStationSystem", "creds.dat");

    /// <summary>
    /// The file must be a JSON object with string properties "u" and "p". A missing file returns
    /// quietly. If "p" is missing or not valid Base64, Username may already be set while RememberMe
    /// stays false.
    /// </summary>
    private void LoadSaved()
    {
        try
        {
            if (!File.Exists(CredPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(CredPath));
            Username     = doc.RootElement.GetProperty("u").GetString() ?? "";
            SavedPassword = Decode(doc.RootElement.GetProperty("p").GetString() ?? "");
            RememberMe = true;
        }
        catch { }
    }

    /// <summary>
    /// The folder is created first because WriteAllText fails when the directory does not exist.
    /// Any earlier file is overwritten.
    /// </summary>
    private static void SaveCredentials(string username, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredPath)!);
        var json = JsonSerializer.Serialize(new { u = username, p = Encode(password) });
        File.WriteAllText(CredPath, json);
    }

    /// <summary>
    /// Called on every login without RememberMe, so unticking the box removes credentials saved
    /// earlier.
    /// </summary>
    private static void DeleteCredentials()
    {
        if (File.Exists(CredPath)) File.Delete(CredPath);
    }

    // Encrypted with Windows DPAPI, bound to the current Windows user account.
    private static string Encode(string s)
    {
        // CurrentUser scope means only the same Windows account can unprotect the data. The blob
        // is Base64-encoded so it fits in a JSON string.
        var b = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(b);
    }

    private static string Decode(string s)
    {
        // Base64 decoding sits outside the try, so a malformed value throws to the caller, and
        // LoadSaved swallows it.
        var b = Convert.FromBase64String(s);
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(b, null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            // Entries that are not DPAPI blobs use the older XOR-masked layout.
            for (int i = 0; i < b.Length; i++) b[i] ^= 0x5A;
            return Encoding.UTF8.GetString(b);
        }
    }
}
