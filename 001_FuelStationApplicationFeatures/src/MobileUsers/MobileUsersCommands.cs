/*
 * Manages mobile user accounts through four MediatR command and handler pairs: create, update,
 * reset password and delete. Each command reports the same required permission through
 * IRequirePermission. Create returns the new account's Id. The other three handlers load the
 * account by Id, throw KeyNotFoundException when it is absent, then change the tracked entity and
 * save. Passwords are kept only as hashes produced by ASP.NET Core Identity's PasswordHasher.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.MobileUsers;

/// <summary>
/// إضافة حساب موبايل جديد مع تعيين كلمة سر.
/// </summary>
public record CreateMobileUserCommand(string Username, string DisplayName, string Password, Guid? PartnerId = null)
    : IRequest<Guid>, IRequirePermission
{
    /// <summary>
    /// All four commands in this file return this same permission name, so a rename here should be
    /// matched in the others.
    /// </summary>
    public string RequiredPermission => "MobileUsers.Manage";
}

public class CreateMobileUserCommandHandler : IRequestHandler<CreateMobileUserCommand, Guid>
{
    private readonly IAppDbContext _db;
    public CreateMobileUserCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(CreateMobileUserCommand req, CancellationToken ct)
    {
        // The username is trimmed before the length check and the duplicate lookup, so "  ab "
        // fails at 2 characters and "bob " collides with an existing "bob".
        var username = req.Username.Trim();
        if (username.Length < 3) throw new InvalidOperationException("اسم المستخدم يجب أن لا يقل عن 3 أحرف.");
        // The password is not trimmed, so spaces count toward the 6-character minimum.
        if (req.Password.Length < 6) throw new InvalidOperationException("كلمة المرور يجب أن لا تقل عن 6 أحرف.");

        var exists = await _db.MobileUsers.AnyAsync(u => u.Username == username, ct);
        if (exists) throw new InvalidOperationException($"اسم المستخدم \"{username}\" مستخدم مسبقاً.");

        var user = new MobileUser
        {
            Username = username,
            DisplayName = req.DisplayName.Trim(),
            IsActive = true,
            PartnerId = req.PartnerId
        };
        // The hash is computed after the entity is built because HashPassword takes the user
        // instance; the plain password is never assigned to the entity.
        user.PasswordHash = new PasswordHasher<MobileUser>().HashPassword(user, req.Password);

        _db.MobileUsers.Add(user);
        await _db.SaveChangesAsync(ct);
        return user.Id;
    }
}

/// <summary>
/// تعديل حساب موبايل موجود (الاسم / تفعيل-إيقاف).
/// </summary>
public record UpdateMobileUserCommand(Guid Id, string DisplayName, bool IsActive, Guid? PartnerId = null)
    : IRequest, IRequirePermission
{
    public string RequiredPermission => "MobileUsers.Manage";
}

public class UpdateMobileUserCommandHandler : IRequestHandler<UpdateMobileUserCommand>
{
    private readonly IAppDbContext _db;
    public UpdateMobileUserCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateMobileUserCommand req, CancellationToken ct)
    {
        // The entity is loaded with tracking, so the assignments below are written by
        // SaveChangesAsync without an explicit Update call.
        var u = await _db.MobileUsers.FirstOrDefaultAsync(u => u.Id == req.Id, ct)
                ?? throw new KeyNotFoundException("حساب الموبايل غير موجود.");
        u.DisplayName = req.DisplayName.Trim();
        u.IsActive = req.IsActive;
        // PartnerId is overwritten unconditionally, so a command that omits it (default null)
        // removes any existing partner link.
        u.PartnerId = req.PartnerId;
        await _db.SaveChangesAsync(ct);
    }
}

/// <summary>
/// إعادة تعيين كلمة سر حساب الموبايل.
/// </summary>
public record ResetMobileUserPasswordCommand(Guid Id, string NewPassword) : IRequest, IRequirePermission
{
    public string RequiredPermission => "MobileUsers.Manage";
}

public class ResetMobileUserPasswordCommandHandler : IRequestHandler<ResetMobileUserPasswordCommand>
{
    private readonly IAppDbContext _db;
    public ResetMobileUserPasswordCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(ResetMobileUserPasswordCommand req, CancellationToken ct)
    {
        // Length is checked before the lookup, so a short password is rejected even when the Id
        // does not exist.
        if (req.NewPassword.Length < 6)
            throw new InvalidOperationException("كلمة المرور يجب أن لا تقل عن 6 أحرف.");

        var u = await _db.MobileUsers.FirstOrDefaultAsync(u => u.Id == req.Id, ct)
                ?? throw new KeyNotFoundException("حساب الموبايل غير موجود.");
        // Only the hash is replaced; the name, active flag and partner stay as they were.
        u.PasswordHash = new PasswordHasher<MobileUser>().HashPassword(u, req.NewPassword);
        await _db.SaveChangesAsync(ct);
    }
}

/// <summary>
/// حذف حساب موبايل.
/// </summary>
public record DeleteMobileUserCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "MobileUsers.Manage";
}

public class DeleteMobileUserCommandHandler : IRequestHandler<DeleteMobileUserCommand>
{
    private readonly IAppDbContext _db;
    public DeleteMobileUserCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeleteMobileUserCommand req, CancellationToken ct)
    {
        var u = await _db.MobileUsers.FirstOrDefaultAsync(u => u.Id == req.Id, ct)
                ?? throw new KeyNotFoundException("حساب الموبايل غير موجود.");
        // Remove only marks the entity deleted; the row is removed when SaveChangesAsync runs.
        _db.MobileUsers.Remove(u);
        await _db.SaveChangesAsync(ct);
    }
}
