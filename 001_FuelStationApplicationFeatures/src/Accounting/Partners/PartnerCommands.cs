/*
 * Handles partner accounting requests dispatched through MediatR. Each record is a request that
 * carries the permission name it requires, and an optional validator checks its fields before the
 * matching handler changes the Partners, PartnerShares or PartnerTransactions sets of
 * IAppDbContext. Every handler saves with one SaveChangesAsync at its end, so nothing is written
 * when a lookup or guard throws first. Create handlers return the new entity's Id. Update and
 * delete handlers look the row up first and throw KeyNotFoundException when it is absent.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Partners;

/// <summary>
/// Contact defaults to an empty string, so a partner can be added with a name alone.
/// </summary>
public record AddPartnerCommand(string Name, string Contact = "") : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class AddPartnerCommandValidator : AbstractValidator<AddPartnerCommand>
{
    public AddPartnerCommandValidator()
    {
        // Name must be non-empty and at most 200 characters; Contact has no rule here.
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200).WithMessage("اسم الشريك مطلوب.");
    }
}

public class AddPartnerCommandHandler : IRequestHandler<AddPartnerCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddPartnerCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddPartnerCommand req, CancellationToken ct)
    {
        var partner = new Partner { Name = req.Name, Contact = req.Contact };
        _db.Partners.Add(partner);
        await _db.SaveChangesAsync(ct);
        // Id is read after SaveChangesAsync, so the caller receives the key of the stored row.
        return partner.Id;
    }
}

/// <summary>
/// Contact defaults to an empty string, so an update that omits it clears the stored contact
/// instead of keeping it.
/// </summary>
public record UpdatePartnerCommand(Guid Id, string Name, string Contact = "") : IRequest, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class UpdatePartnerCommandHandler : IRequestHandler<UpdatePartnerCommand>
{
    private readonly IAppDbContext _db;
    public UpdatePartnerCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdatePartnerCommand req, CancellationToken ct)
    {
        // FindAsync returns a tracked entity, so the assignments below are detected and written by
        // SaveChangesAsync.
        var e = await _db.Partners.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("الشريك غير موجود.");
        e.Name = req.Name;
        e.Contact = req.Contact;
        await _db.SaveChangesAsync(ct);
    }
}

public record DeletePartnerCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class DeletePartnerCommandHandler : IRequestHandler<DeletePartnerCommand>
{
    private readonly IAppDbContext _db;
    public DeletePartnerCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeletePartnerCommand req, CancellationToken ct)
    {
        // Shares are loaded with the partner so their count can be checked before anything is
        // removed.
        var e = await _db.Partners.Include(p => p.Shares).FirstOrDefaultAsync(p => p.Id == req.Id, ct)
            ?? throw new KeyNotFoundException("الشريك غير موجود.");
        // Example: a partner with 2 share rows is refused with a message naming the count, and
        // those shares must be removed through DeletePartnerShareCommand before the partner can
        // go.
        if (e.Shares.Count > 0)
            throw new InvalidOperationException(
                $"لا يمكن حذف الشريك \"{e.Name}\" لأنه يحتوي على {e.Shares.Count} نسبة مسجّلة. احذف النسب أولاً.");
        // The database deletes a partner's distributions and transactions with it, so a partner
        // with any of them is kept and its history stays in the reports.
        if (await _db.PartnerDistributions.AnyAsync(d => d.PartnerId == e.Id, ct)
            || await _db.PartnerTransactions.AnyAsync(t => t.PartnerId == e.Id, ct))
            throw new InvalidOperationException(
                $"لا يمكن حذف الشريك \"{e.Name}\" لأن له توزيعات أرباح أو حركات مسجّلة.");
        _db.Partners.Remove(e);
        await _db.SaveChangesAsync(ct);
    }
}

public record DeletePartnerShareCommand(Guid ShareId) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class DeletePartnerShareCommandHandler : IRequestHandler<DeletePartnerShareCommand>
{
    private readonly IAppDbContext _db;
    public DeletePartnerShareCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeletePartnerShareCommand req, CancellationToken ct)
    {
        // Removes one share row by its own id and leaves the partner untouched.
        var e = await _db.PartnerShares.FindAsync([req.ShareId], ct)
            ?? throw new KeyNotFoundException("النسبة غير موجودة.");
        _db.PartnerShares.Remove(e);
        await _db.SaveChangesAsync(ct);
    }
}

public record SetPartnerShareCommand(Guid PartnerId, decimal Percent, DateOnly FromDate, DateOnly? ToDate = null) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class SetPartnerShareCommandValidator : AbstractValidator<SetPartnerShareCommand>
{
    public SetPartnerShareCommandValidator()
    {
        // Example: 0 is rejected, 0.5 and 100 pass, and 100.01 is rejected.
        RuleFor(x => x.Percent).GreaterThan(0).LessThanOrEqualTo(100).WithMessage("النسبة يجب أن تكون بين 1 و 100.");
        // NotEmpty on a DateOnly rejects its default value, so an unset start date fails.
        RuleFor(x => x.FromDate).NotEmpty().WithMessage("تاريخ البداية مطلوب.");
    }
}

public class SetPartnerShareCommandHandler : IRequestHandler<SetPartnerShareCommand, Guid>
{
    private readonly IAppDbContext _db;
    public SetPartnerShareCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(SetPartnerShareCommand req, CancellationToken ct)
    {
        // Each call adds a new share row rather than replacing an existing one, and a null ToDate
        // is stored as given.
        var share = new PartnerShare
        {
            PartnerId = req.PartnerId,
            Percent = req.Percent,
            FromDate = req.FromDate,
            ToDate = req.ToDate
        };
        _db.PartnerShares.Add(share);
        await _db.SaveChangesAsync(ct);
        return share.Id;
    }
}

public record AddPartnerTransactionCommand(
    Guid CycleId, Guid PartnerId, PartnerTransactionType Type,
    decimal Amount, DateOnly Date, string? Notes) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class AddPartnerTransactionCommandValidator : AbstractValidator<AddPartnerTransactionCommand>
{
    public AddPartnerTransactionCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a request without a partner id fails.
        RuleFor(x => x.PartnerId).NotEmpty().WithMessage("الشريك مطلوب.");
        // Amount must be above zero, so the kind of movement is carried by Type rather than by the
        // sign.
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage("المبلغ يجب أن يكون أكبر من صفر.");
    }
}

public class AddPartnerTransactionCommandHandler : IRequestHandler<AddPartnerTransactionCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddPartnerTransactionCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddPartnerTransactionCommand req, CancellationToken ct)
    {
        // CycleId is stored as given and ties the transaction to a cycle alongside its partner.
        var item = new PartnerTransaction
        {
            PartnerId = req.PartnerId,
            CycleId = req.CycleId,
            Type = req.Type,
            Amount = req.Amount,
            Date = req.Date,
            Notes = req.Notes
        };
        _db.PartnerTransactions.Add(item);
        await _db.SaveChangesAsync(ct);
        return item.Id;
    }
}
