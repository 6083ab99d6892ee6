/*
 * Replaces the employee, amount and date of an existing advance under the manage permission. It
 * loads the advance by Id first and throws KeyNotFoundException if it is absent.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record UpdateEmployeeAdvanceCommand(
    Guid     Id,
    Guid     EmployeeId,
    decimal  Amount,
    DateOnly Date
) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class UpdateEmployeeAdvanceCommandHandler : IRequestHandler<UpdateEmployeeAdvanceCommand>
{
    private readonly IAppDbContext _db;
    public UpdateEmployeeAdvanceCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateEmployeeAdvanceCommand req, CancellationToken ct)
    {
        var e = await _db.EmployeeAdvances.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("السجل غير موجود.");
        // Only these three fields change. Settled and SettledDate keep their stored values, so
        // editing a settled advance leaves it settled.
        e.EmployeeId = req.EmployeeId;
        e.Amount     = req.Amount;
        e.Date       = req.Date;
        await _db.SaveChangesAsync(ct);
    }
}
