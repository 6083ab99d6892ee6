/*
 * Lists one cycle's additional incomes, newest first, as DTOs, with the filter, ordering and
 * projection run as one database query when ToListAsync executes.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Financials;

public class GetAdditionalIncomesQueryHandler : IRequestHandler<GetAdditionalIncomesQuery, List<AdditionalIncomeDto>>
{
    private readonly IAppDbContext _db;
    public GetAdditionalIncomesQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<AdditionalIncomeDto>> Handle(GetAdditionalIncomesQuery req, CancellationToken ct) =>
        await _db.AdditionalIncomes
            .Where(x => x.CycleId == req.CycleId)
            .OrderByDescending(x => x.Date)
            .Select(x => new AdditionalIncomeDto(x.Id, x.CycleId, x.Source, x.Amount, x.Date))
            .ToListAsync(ct);
}
