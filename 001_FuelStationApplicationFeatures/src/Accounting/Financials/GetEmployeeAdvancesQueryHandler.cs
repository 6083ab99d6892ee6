/*
 * Lists employee advances, newest date first, each with its employee's name. Both filters are
 * optional and combine: with no EmployeeId and UnsettledOnly false, every advance comes back. With
 * an EmployeeId and UnsettledOnly true, only that employee's advances whose Settled flag is false
 * are returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Accounting.Financials;

public class GetEmployeeAdvancesQueryHandler : IRequestHandler<GetEmployeeAdvancesQuery, List<EmployeeAdvanceDto>>
{
    private readonly IAppDbContext _db;
    public GetEmployeeAdvancesQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<EmployeeAdvanceDto>> Handle(GetEmployeeAdvancesQuery req, CancellationToken ct)
    {
        var query = _db.EmployeeAdvances.Include(x => x.Employee).AsQueryable();

        if (req.EmployeeId.HasValue)
            query = query.Where(x => x.EmployeeId == req.EmployeeId.Value);

        if (req.UnsettledOnly)
            query = query.Where(x => !x.Settled);

        return await query
            .OrderByDescending(x => x.Date)
            .Select(x => new EmployeeAdvanceDto(
                x.Id, x.EmployeeId, x.Employee.Name, x.Amount, x.Date, x.Settled, x.SettledDate))
            .ToListAsync(ct);
    }
}
