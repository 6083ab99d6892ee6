/*
 * Deletes one salary payment by its id. The handler looks the row up and throws
 * KeyNotFoundException when none matches; otherwise it removes the row and saves.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record DeleteSalaryPaymentCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class DeleteSalaryPaymentCommandHandler : IRequestHandler<DeleteSalaryPaymentCommand>
{
    private readonly IAppDbContext _db;
    public DeleteSalaryPaymentCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeleteSalaryPaymentCommand req, CancellationToken ct)
    {
        // FindAsync takes the key as an object array and returns null when no row matches; the ??
        // turns that null into the exception, so Remove never gets null.
        var item = await _db.SalaryPayments.FindAsync(new object?[] { req.Id }, ct)
            ?? throw new KeyNotFoundException("السجل غير موجود.");
        _db.SalaryPayments.Remove(item);
        await _db.SaveChangesAsync(ct);
    }
}
