/*
 * Positional record holding a user's id, names, email, active flag and role names.
 */
using System;

namespace FuelStation.Application.Features.Users
{
    public record UserDto(
        Guid Id,
        string UserName,
        string FullName,
        string Email,
        bool IsActive,
        string[] Roles
    );
}
