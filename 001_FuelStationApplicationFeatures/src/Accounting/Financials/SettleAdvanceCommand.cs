/*
 * Marks an employee advance as settled and stamps today's date on it. An unknown Id throws
 * KeyNotFoundException and saves nothing.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record SettleAdvanceCommand(Guid Id) : IRequest, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class SettleAdvanceCommandHandler : IRequestHandler<SettleAdvanceCommand>
{
    private readonly IAppDbContext _db;
    public SettleAdvanceCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(SettleAdvanceCommand req, CancellationToken ct)
    {
        var e = await _db.EmployeeAdvances.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException("السلفة غير موجودة.");
        e.Settled     = true;
        // The date comes from the server's local clock. Running the command again on a settled
        // advance overwrites this with the new day.
        e.SettledDate = DateOnly.FromDateTime(DateTime.Today);
        await _db.SaveChangesAsync(ct);
    }
}
