/*
 * Sets a new password for a user without needing the old one: it loads the user, generates a
 * password-reset token and spends it at once on ResetPasswordAsync. A missing user raises
 * KeyNotFoundException, and a rejected password raises InvalidOperationException with the joined
 * error descriptions.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Identity;
using MediatR;
using Microsoft.AspNetCore.Identity;

namespace FuelStation.Application.Features.Users;

public record ResetUserPasswordCommand(Guid UserId, string NewPassword) : IRequest, IRequirePermission
{
    public string RequiredPermission => "User.Manage";
}

public class ResetUserPasswordCommandHandler : IRequestHandler<ResetUserPasswordCommand>
{
    private readonly UserManager<AppUser> _um;

    public ResetUserPasswordCommandHandler(UserManager<AppUser> um)
    {
        _um = um;
    }

    public async Task Handle(ResetUserPasswordCommand req, CancellationToken ct)
    {
        // The lookup happens before any token is generated, so an unknown Id stops here.
        var user = await _um.FindByIdAsync(req.UserId.ToString())
                   ?? throw new KeyNotFoundException("المستخدم غير موجود.");

        // Admin force reset via a generated reset token
        var token = await _um.GeneratePasswordResetTokenAsync(user);
        // The new password still goes through Identity's password checks here, and a rejection
        // surfaces as a failed result rather than an exception.
        var result = await _um.ResetPasswordAsync(user, token, req.NewPassword);

        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join(" | ", result.Errors.Select(e => e.Description)));
    }
}
