/*
 * Overwrites an existing partner transaction through a MediatR handler, gated by the
 * Partner.Manage permission. An unknown id throws KeyNotFoundException and nothing is changed.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Partners;

public record UpdatePartnerTransactionCommand(
    Guid            Id,
    Guid            PartnerId,
    PartnerTransactionType Type,
    decimal         Amount,
    DateOnly        Date,
    string?         Notes) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class UpdatePartnerTransactionCommandHandler(IAppDbContext db)
    : IRequestHandler<UpdatePartnerTransactionCommand>
{
    public async Task Handle(UpdatePartnerTransactionCommand req, CancellationToken ct)
    {
        // FindAsync returns a tracked entity, so the assignments below are saved without an Update
        // call.
        var e = await db.PartnerTransactions.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("المعاملة غير موجودة.");
        // All five fields are replaced as given, so a null Notes clears any existing notes.
        e.PartnerId = req.PartnerId;
        e.Type      = req.Type;
        e.Amount    = req.Amount;
        e.Date      = req.Date;
        e.Notes     = req.Notes;
        await db.SaveChangesAsync(ct);
    }
}
