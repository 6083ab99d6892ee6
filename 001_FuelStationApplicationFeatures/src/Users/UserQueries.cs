/*
 * Three MediatR query handlers read identity data through ASP.NET Core Identity's UserManager and
 * RoleManager. One lists users ordered by user name, each with its role names. Another lists roles
 * ordered by name, with permission codes reached through the role-permission join rows. The third
 * collects one user's permission codes by looking up every role assigned to that user.
 */
using FuelStation.Domain.Identity;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Users;

// DTOs
public record RoleDto(Guid Id, string Name, string[] Permissions);

// Get users
public record GetUsersQuery() : IRequest<List<UserDto>>;

public class GetUsersQueryHandler : IRequestHandler<GetUsersQuery, List<UserDto>>
{
    private readonly UserManager<AppUser> _um;
    public GetUsersQueryHandler(UserManager<AppUser> um) => _um = um;

    public async Task<List<UserDto>> Handle(GetUsersQuery _, CancellationToken ct)
    {
        // Users load in one query, then the loop fetches role names with one extra lookup per
        // user.
        var users = await _um.Users.OrderBy(u => u.UserName).ToListAsync(ct);
        var result = new List<UserDto>();
        foreach (var u in users)
        {
            var roleNames = await _um.GetRolesAsync(u);
            // A null email becomes an empty string, while UserName is asserted non-null.
            result.Add(new UserDto(u.Id, u.UserName!, u.FullName, u.Email ?? "", u.IsActive, roleNames.ToArray()));
        }
        return result;
    }
}

// Get roles with perms
public record GetRolesQuery() : IRequest<List<RoleDto>>;

public class GetRolesQueryHandler : IRequestHandler<GetRolesQuery, List<RoleDto>>
{
    private readonly RoleManager<AppRole> _rm;
    public GetRolesQueryHandler(RoleManager<AppRole> rm) => _rm = rm;

    public async Task<List<RoleDto>> Handle(GetRolesQuery _, CancellationToken ct)
    {
        // Include and ThenInclude load the join rows and their Permission with the roles, so the
        // projection below can read each permission code.
        var roles = await _rm.Roles
            .Include(r => r.RolePermissions).ThenInclude(rp => rp.Permission)
            .OrderBy(r => r.Name)
            .ToListAsync(ct);

        return roles.Select(r => new RoleDto(
            r.Id,
            r.Name!,
            r.RolePermissions.Select(rp => rp.Permission.Code).ToArray()
        )).ToList();
    }
}

// Permission codes for a user
public record GetUserPermissionCodesQuery(Guid UserId) : IRequest<HashSet<string>>;

public class GetUserPermissionCodesQueryHandler : IRequestHandler<GetUserPermissionCodesQuery, HashSet<string>>
{
    private readonly UserManager<AppUser> _um;
    private readonly RoleManager<AppRole> _rm;

    public GetUserPermissionCodesQueryHandler(UserManager<AppUser> um, RoleManager<AppRole> rm)
    {
        _um = um; _rm = rm;
    }

    public async Task<HashSet<string>> Handle(GetUserPermissionCodesQuery request, CancellationToken ct)
    {
        // Comparison ignores case, so codes such as "Sales.View" and "sales.view" from two roles
        // end up as one entry.
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var user = await _um.FindByIdAsync(request.UserId.ToString());
        // An unknown user ID yields an empty set rather than an error.
        if (user is null) return codes;

        var roles = await _um.GetRolesAsync(user);
        foreach (var roleName in roles)
        {
            var role = await _rm.Roles
                .Include(r => r.RolePermissions).ThenInclude(rp => rp.Permission)
                .FirstOrDefaultAsync(r => r.Name == roleName, ct);
            // A role name with no matching role row is skipped.
            if (role is null) continue;
            foreach (var rp in role.RolePermissions)
                codes.Add(rp.Permission.Code);
        }
        return codes;
    }
}
