/*
 * Shows the roles returned by a mediator query. For the selected role, it shows one checkable item
 * per entry in DbSeeder.DefaultPermissions, ticked when the role's permission list contains that
 * code. Saving deletes the role's stored role-permission links, adds links for the ticked
 * permissions that exist in the permission table, and writes both changes with one save. It then
 * reloads, which reselects the role by id and rebuilds the items from the stored state. Selecting
 * a role rebuilds the items and clears both messages.
 */
using System.Collections.ObjectModel;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Users;
using FuelStation.Infrastructure.Persistence;
using FuelStation.Domain.Identity;
using FuelStationSystem.Common;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStationSystem.ViewModels.Admin;

/// <summary>عرض وتعديل صلاحيات الأدوار من خلال تحديد الصلاحيات المسموحة لكل دور.</summary>
public class RolesViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private RoleDto? _selectedRole;
    private string _successMessage = "";
    private string _errorMessage = "";

    public ObservableCollection<RoleDto> Roles { get; } = new();
    public ObservableCollection<PermissionItem> Permissions { get; } = new();

    public RoleDto? SelectedRole
    {
        get => _selectedRole;
        set
        {
            // Rebuilds only for a non-null role; setting null, as happens while the list is
            // cleared, leaves the old items in place.
            if (SetProperty(ref _selectedRole, value) && value != null)
            {
                RefreshPermissions(value);
                ClearMessages();
            }
        }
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
    public AsyncRelayCommand SaveRolePermissionsCommand { get; }

    public RolesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        SaveRolePermissionsCommand = new AsyncRelayCommand(SaveRolePermissionsAsync);
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var roles = await mediator.Send(new GetRolesQuery());

        // Taken before the list is cleared, because clearing empties the list box's selection.
        var keepId = SelectedRole?.Id;
        Roles.Clear();
        foreach (var r in roles)
        {
            Roles.Add(r);
        }
        
        if (keepId != null)
        {
            // If the earlier role is no longer returned, falls back to the first role; with an
            // empty list both branches set null.
            SelectedRole = Roles.FirstOrDefault(r => r.Id == keepId) ?? Roles.FirstOrDefault();
        }
        else
        {
            SelectedRole = Roles.FirstOrDefault();
        }
    }

    private void RefreshPermissions(RoleDto role)
    {
        Permissions.Clear();
        // Use static permission list from DbSeeder
        foreach (var (code, description, module) in DbSeeder.DefaultPermissions)
        {
            // IsGranted comes from the role as last loaded, so ticks not yet saved are lost when
            // another role is selected.
            Permissions.Add(new PermissionItem
            {
                Code = code,
                Description = description,
                Module = module,
                IsGranted = role.Permissions.Contains(code)
            });
        }
    }

    private async Task SaveRolePermissionsAsync()
    {
        ClearMessages();
        // Nothing to save without a selection; the messages are already cleared at this point.
        if (SelectedRole == null) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
            var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<AppRole>>();

            // The role is looked up again through RoleManager, so a role missing from the store
            // becomes the caught error below with its own message.
            var role = await roleManager.FindByIdAsync(SelectedRole.Id.ToString())
                ?? throw new KeyNotFoundException("الدور غير موجود.");

            // All current links are removed and then rebuilt, so unticking an item drops its link;
            // the removal and the additions are written together by the single SaveChangesAsync
            // below.
            var existingLinks = db.RolePermissions
                .Where(rp => rp.RoleId == role.Id)
                .ToList();
            db.RolePermissions.RemoveRange(existingLinks);

            // Ticked codes with no matching row in db.Permissions produce no link; e.g. three
            // ticked codes of which two exist in the table give two links.
            var granted = Permissions.Where(p => p.IsGranted).Select(p => p.Code).ToList();
            var grantedPermissions = db.Permissions
                .Where(p => granted.Contains(p.Code))
                .ToList();

            foreach (var perm in grantedPermissions)
            {
                db.RolePermissions.Add(new RolePermission
                {
                    RoleId = role.Id,
                    PermissionId = perm.Id
                });
            }

            await db.SaveChangesAsync();
            // Reloading reselects the role, which rebuilds the checkboxes from the stored state
            // and clears the messages, so the success text is set after it.
            await LoadAsync();
            SuccessMessage = "تم حفظ صلاحيات الدور بنجاح.";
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
