/*
 * Deletes a partner transaction by id through a MediatR handler, gated by the Partner.Manage
 * permission. An unknown id throws KeyNotFoundException before anything is saved.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Partners;

public record DeletePartnerTransactionCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}

public class DeletePartnerTransactionCommandHandler(IAppDbContext db)
    : IRequestHandler<DeletePartnerTransactionCommand>
{
    public async Task Handle(DeletePartnerTransactionCommand req, CancellationToken ct)
    {
        var e = await db.PartnerTransactions.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("المعاملة غير موجودة.");
        // Remove only marks the entity for deletion. The row goes when SaveChangesAsync runs.
        db.PartnerTransactions.Remove(e);
        await db.SaveChangesAsync(ct);
    }
}
