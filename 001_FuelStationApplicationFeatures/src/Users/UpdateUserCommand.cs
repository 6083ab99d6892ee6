/*
 * Overwrites a user's full name, email and active flag, saves them, then replaces all of the
 * user's roles with the single requested role. Each step is a separate Identity call that throws
 * InvalidOperationException on failure, so a failure in a later step comes after earlier steps
 * have already been saved.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Identity;
using MediatR;
using Microsoft.AspNetCore.Identity;

namespace FuelStation.Application.Features.Users;

public record UpdateUserCommand(
    Guid Id,
    string FullName,
    string Email,
    bool IsActive,
    string Role) : IRequest, IRequirePermission
{
    public string RequiredPermission => "User.Manage";
}

public class UpdateUserCommandHandler : IRequestHandler<UpdateUserCommand>
{
    private readonly UserManager<AppUser> _um;

    public UpdateUserCommandHandler(UserManager<AppUser> um)
    {
        _um = um;
    }

    public async Task Handle(UpdateUserCommand req, CancellationToken ct)
    {
        var user = await _um.FindByIdAsync(req.Id.ToString())
                   ?? throw new KeyNotFoundException("المستخدم غير موجود.");

        // Name and email are trimmed; UserName is never changed by this command.
        user.FullName = req.FullName.Trim();
        user.Email    = req.Email.Trim();
        user.IsActive = req.IsActive;

        var result = await _um.UpdateAsync(user);
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join(" | ", result.Errors.Select(e => e.Description)));

        // Role Update logic (Simple: remove all existing and add new one)
        var currentRoles = await _um.GetRolesAsync(user);
        // The Any guard skips RemoveFromRolesAsync when the user has no roles. Example: roles
        // [Cashier, Manager] with req.Role "Manager" removes both, then adds Manager back.
        if (currentRoles.Any())
        {
            var removed = await _um.RemoveFromRolesAsync(user, currentRoles);
            if (!removed.Succeeded)
                throw new InvalidOperationException(string.Join(" | ", removed.Errors.Select(e => e.Description)));
        }
        
        // A failed role removal or addition throws, as a failed update does.
        if (!string.IsNullOrWhiteSpace(req.Role))
        {
            // When req.Role is empty or whitespace this is skipped, so the user ends with no roles
            // at all.
            var added = await _um.AddToRoleAsync(user, req.Role);
            if (!added.Succeeded)
                throw new InvalidOperationException(string.Join(" | ", added.Errors.Select(e => e.Description)));
        }
    }
}
