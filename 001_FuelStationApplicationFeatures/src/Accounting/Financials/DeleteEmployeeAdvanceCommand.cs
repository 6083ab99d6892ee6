/*
 * Deletes an employee advance by Id under the manage permission. An unknown Id throws
 * KeyNotFoundException before anything is removed.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record DeleteEmployeeAdvanceCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class DeleteEmployeeAdvanceCommandHandler : IRequestHandler<DeleteEmployeeAdvanceCommand>
{
    private readonly IAppDbContext _db;
    public DeleteEmployeeAdvanceCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeleteEmployeeAdvanceCommand req, CancellationToken ct)
    {
        // A null result from FindAsync becomes KeyNotFoundException, so nothing is saved for an
        // unknown Id.
        var item = await _db.EmployeeAdvances.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("السجل غير موجود.");
        _db.EmployeeAdvances.Remove(item);
        await _db.SaveChangesAsync(ct);
    }
}
