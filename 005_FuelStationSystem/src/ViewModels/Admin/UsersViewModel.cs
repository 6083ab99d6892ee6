/*
 * Manages user accounts. LoadAsync fetches users and roles through mediator queries in a fresh
 * scope and refills three bound lists. The create, update, delete and password-reset commands each
 * send one mediator command and set a message, and all of them except reset then reload. Selecting
 * a user copies its fields into the Edit* properties, which the update command sends back. The
 * New* properties feed user creation and are cleared once it succeeds. Every action clears both
 * messages first, so only the latest outcome is shown, and exceptions end up in ErrorMessage.
 */
using System.Collections.ObjectModel;
using FuelStation.Application.Features.Users;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Admin;

/// <summary>تقوم بإدارة المستخدمين وإنشاء الحسابات وتعديل صلاحياتهم وتغيير كلمات مرورهم.</summary>
public class UsersViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private UserDto? _selectedUser;
    /// <summary>
    /// Set true when a non-null user is selected and false after a delete; nothing else in this
    /// class resets it.
    /// </summary>
    private bool _isEditing;
    private string _editFullName = "";
    private string _editEmail = "";
    private string _editRole = "";
    private string _newPassword = "";
    private bool _editIsActive = true;
    private string _newUserName = "";
    private string _newFullName = "";
    private string _newEmail = "";
    private string _newPass = "";
    private string _newRole = "";
    private string _successMessage = "";
    private string _errorMessage = "";

    public ObservableCollection<UserDto> Users { get; } = new();
    public ObservableCollection<RoleDto> Roles { get; } = new();
    /// <summary>
    /// Mirrors Roles by name as plain strings; the two lists are rebuilt together in LoadAsync, so
    /// their order matches.
    /// </summary>
    public ObservableCollection<string> RoleNames { get; } = new();

    public UserDto? SelectedUser
    {
        get => _selectedUser;
        set
        {
            // Setting null, as after a delete, skips this block, so the Edit* fields keep the last
            // user's values.
            if (SetProperty(ref _selectedUser, value) && value != null)
            {
                EditFullName = value.FullName;
                EditEmail = value.Email;
                EditIsActive = value.IsActive;
                // Only the first role is edited; e.g. a user with roles [A, B] shows A, and a user
                // with no roles shows an empty string.
                EditRole = value.Roles.FirstOrDefault() ?? "";
                IsEditing = true;
                // CanDeleteSelected is computed from SelectedUser, so its change notification is
                // raised by hand here.
                OnPropertyChanged(nameof(CanDeleteSelected));
                ClearMessages();
            }
        }
    }

    /// <summary>
    /// False when nothing is selected and for the one fixed built-in account name, which is
    /// compared exactly, case included.
    /// </summary>
    public bool CanDeleteSelected =>
        SelectedUser != null && SelectedUser.UserName != "admin@fuelstation.local";

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    public string EditFullName
    {
        get => _editFullName;
        set => SetProperty(ref _editFullName, value);
    }

    public string EditEmail
    {
        get => _editEmail;
        set => SetProperty(ref _editEmail, value);
    }

    public string EditRole
    {
        get => _editRole;
        set => SetProperty(ref _editRole, value);
    }

    /// <summary>
    /// Password for resetting the selected user, kept separate from NewPass, which is used when
    /// creating a user.
    /// </summary>
    public string NewPassword
    {
        get => _newPassword;
        set => SetProperty(ref _newPassword, value);
    }

    public bool EditIsActive
    {
        get => _editIsActive;
        set => SetProperty(ref _editIsActive, value);
    }

    public string NewUserName
    {
        get => _newUserName;
        set => SetProperty(ref _newUserName, value);
    }

    public string NewFullName
    {
        get => _newFullName;
        set => SetProperty(ref _newFullName, value);
    }

    public string NewEmail
    {
        get => _newEmail;
        set => SetProperty(ref _newEmail, value);
    }

    public string NewPass
    {
        get => _newPass;
        set => SetProperty(ref _newPass, value);
    }

    public string NewRole
    {
        get => _newRole;
        set => SetProperty(ref _newRole, value);
    }

    public string SuccessMessage
    {
        get => _successMessage;
        set => SetProperty(ref _successMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand CreateUserCommand { get; }
    public AsyncRelayCommand UpdateUserCommand { get; }
    public AsyncRelayCommand DeleteUserCommand { get; }
    public AsyncRelayCommand ResetPasswordCommand { get; }

    public UsersViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        CreateUserCommand = new AsyncRelayCommand(CreateUserAsync);
        UpdateUserCommand = new AsyncRelayCommand(UpdateUserAsync);
        DeleteUserCommand = new AsyncRelayCommand(DeleteUserAsync);
        ResetPasswordCommand = new AsyncRelayCommand(ResetPasswordAsync);
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        // Both queries finish before either list is touched, so a failing query leaves the current
        // lists unchanged and its exception reaches the caller's catch.
        var users = await mediator.Send(new GetUsersQuery());
        var roles = await mediator.Send(new GetRolesQuery());

        Users.Clear();
        foreach (var u in users)
        {
            Users.Add(u);
        }

        Roles.Clear();
        RoleNames.Clear();
        foreach (var r in roles)
        {
            Roles.Add(r);
            RoleNames.Add(r.Name);
        }

        // Keeps NewRole valid after a reload: a name no longer listed is replaced by the first
        // role name, or by empty if there are no roles; an empty NewRole stays empty.
        if (!string.IsNullOrEmpty(NewRole) && !RoleNames.Contains(NewRole))
        {
            NewRole = RoleNames.FirstOrDefault() ?? "";
        }
    }

    private async Task CreateUserAsync()
    {
        ClearMessages();
        // Only the user name and password are checked here; full name, email and role are sent as
        // typed, empty values included.
        if (string.IsNullOrWhiteSpace(NewUserName))
        {
            ErrorMessage = "اسم المستخدم مطلوب.";
            return;
        }

        if (string.IsNullOrWhiteSpace(NewPass))
        {
            ErrorMessage = "كلمة المرور مطلوبة.";
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new CreateUserCommand(NewUserName, NewFullName, NewEmail, NewPass, NewRole));

            // The chained assignment clears all five creation fields only after success; on
            // failure they keep their values so they can be corrected.
            NewUserName = NewFullName = NewEmail = NewPass = NewRole = "";
            SuccessMessage = "تم إنشاء المستخدم بنجاح.";
            // Reloads after the success text is set; LoadAsync does not touch the messages, so the
            // text stays visible.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task UpdateUserAsync()
    {
        ClearMessages();
        if (SelectedUser == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // Sends the Edit* values rather than SelectedUser's own fields, so the edited values
            // are what the command receives.
            await mediator.Send(new UpdateUserCommand(SelectedUser.Id, EditFullName, EditEmail, EditIsActive, EditRole));
            SuccessMessage = "تم تحديث بيانات المستخدم.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    /// <summary>يحذف المستخدم المحدد من النظام بعد تأكيد الحذف.</summary>
    private async Task DeleteUserAsync()
    {
        ClearMessages();
        if (SelectedUser == null) return;

        // The name is captured first because SelectedUser is cleared before the success text is
        // built.
        var name = SelectedUser.UserName;
        var result = System.Windows.MessageBox.Show(
            $"حذف المستخدم \"{name}\"؟",
            "تأكيد",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        // Any answer other than Yes cancels without setting a message.
        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new DeleteUserCommand(SelectedUser.Id));

            // Cleared before the reload because the deleted user will not be in the new list;
            // IsEditing is turned off by hand, since setting null does not change it.
            SelectedUser = null;
            IsEditing = false;
            SuccessMessage = $"تم حذف المستخدم \"{name}\" بنجاح.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private async Task ResetPasswordAsync()
    {
        ClearMessages();
        if (SelectedUser == null) return;

        // An empty or whitespace-only password is rejected before any scope is created.
        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            ErrorMessage = "أدخل كلمة المرور الجديدة.";
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            await mediator.Send(new ResetUserPasswordCommand(SelectedUser.Id, NewPassword));
            // Cleared only on success, so after a failed reset the typed value is still there to
            // retry; no reload follows.
            NewPassword = "";
            SuccessMessage = "تم تغيير كلمة المرور بنجاح.";
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeError(ex);
        }
    }

    private void ClearMessages()
    {
        SuccessMessage = "";
        ErrorMessage = "";
    }
}
