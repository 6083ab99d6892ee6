/*
 * Deletes an Identity user by Id, but refuses one fixed administrator user name. A missing user
 * raises KeyNotFoundException; a refused or failed deletion raises InvalidOperationException.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Identity;
using MediatR;
using Microsoft.AspNetCore.Identity;

namespace FuelStation.Application.Features.Users;

public record DeleteUserCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "User.Manage";
}

public class DeleteUserCommandHandler : IRequestHandler<DeleteUserCommand>
{
    private readonly UserManager<AppUser> _um;

    public DeleteUserCommandHandler(UserManager<AppUser> um)
    {
        _um = um;
    }

    public async Task Handle(DeleteUserCommand req, CancellationToken ct)
    {
        // FindByIdAsync takes a string key, so the Guid is converted; a null result is turned into
        // KeyNotFoundException.
        var user = await _um.FindByIdAsync(req.Id.ToString())
                   ?? throw new KeyNotFoundException("المستخدم غير موجود.");

        // Prevent deleting the master admin account
        if (user.UserName == "admin@fuelstation.local")
        {
            throw new InvalidOperationException("لا يمكن حذف حساب مدير النظام الرئيسي.");
        }

        // The user-name check above runs first, so the protected account is never passed to
        // DeleteAsync; Identity errors are joined with " | ".
        var result = await _um.DeleteAsync(user);
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join(" | ", result.Errors.Select(e => e.Description)));
    }
}
