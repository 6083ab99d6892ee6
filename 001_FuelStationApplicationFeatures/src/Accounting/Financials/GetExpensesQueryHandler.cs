/*
 * Lists one cycle's expenses, newest first, and flattens each with its category name into an
 * ExpenseDto in a single database query.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Financials;

public class GetExpensesQueryHandler : IRequestHandler<GetExpensesQuery, List<ExpenseDto>>
{
    private readonly IAppDbContext _db;
    public GetExpensesQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<ExpenseDto>> Handle(GetExpensesQuery req, CancellationToken ct) =>
        await _db.Expenses
            .Include(x => x.Category)
            .Where(x => x.CycleId == req.CycleId)
            .OrderByDescending(x => x.Date)
            .Select(x => new ExpenseDto(
                x.Id,
                x.CycleId,
                x.CategoryId,
                x.Category.Name,
                x.Amount,
                x.Date,
                x.Notes))
            .ToListAsync(ct);
}
