/*
 * Lists the salary payments recorded in one accounting cycle, newest first, with each payment's
 * employee name joined in. CycleId is always applied as a filter, so a cycle with no payments
 * gives an empty list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Accounting.Financials;

public class GetSalaryPaymentsQueryHandler : IRequestHandler<GetSalaryPaymentsQuery, List<SalaryPaymentDto>>
{
    private readonly IAppDbContext _db;
    public GetSalaryPaymentsQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<SalaryPaymentDto>> Handle(GetSalaryPaymentsQuery req, CancellationToken ct)
    {
        return await _db.SalaryPayments
            .Include(x => x.Employee)
            .Where(x => x.CycleId == req.CycleId)
            .OrderByDescending(x => x.Date)
            .Select(x => new SalaryPaymentDto(
                x.Id, x.CycleId, x.EmployeeId, x.Employee.Name, x.Amount, x.Date))
            .ToListAsync(ct);
    }
}
