/*
 * Creates an Identity user and, when a role name is given, adds it to that role, returning the new
 * user's Id. The command declares its required permission through IRequirePermission. Any failed
 * Identity result is turned into an InvalidOperationException whose message joins the error
 * descriptions with " | ".
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Identity;
using MediatR;
using Microsoft.AspNetCore.Identity;

namespace FuelStation.Application.Features.Users;

public record CreateUserCommand(
    string UserName,
    string FullName,
    string Email,
    string Password,
    string Role) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "User.Manage";
}

public class CreateUserCommandHandler : IRequestHandler<CreateUserCommand, Guid>
{
    private readonly UserManager<AppUser> _um;

    public CreateUserCommandHandler(UserManager<AppUser> um)
    {
        _um = um;
    }

    public async Task<Guid> Handle(CreateUserCommand req, CancellationToken ct)
    {
        // User name, full name and email are trimmed, but the password is passed as sent, so
        // surrounding spaces stay part of it.
        var user = new AppUser
        {
            UserName = req.UserName.Trim(),
            FullName = req.FullName.Trim(),
            Email    = req.Email.Trim(),
            IsActive = true
        };

        var result = await _um.CreateAsync(user, req.Password);
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join(" | ", result.Errors.Select(e => e.Description)));

        // An empty or whitespace role skips assignment, leaving the user with no role; otherwise
        // this runs only after CreateAsync has succeeded.
        if (!string.IsNullOrWhiteSpace(req.Role))
        {
            var roleResult = await _um.AddToRoleAsync(user, req.Role);
            if (!roleResult.Succeeded)
                throw new InvalidOperationException(string.Join(" | ", roleResult.Errors.Select(e => e.Description)));
        }

        // The Id is read from the same object passed to CreateAsync.
        return user.Id;
    }
}
