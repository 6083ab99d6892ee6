/*
 * Returns every expense category sorted by name, keeping only its id and name. The request object
 * is never read, so every call returns the same full list.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Financials;

public class GetExpenseCategoriesQueryHandler : IRequestHandler<GetExpenseCategoriesQuery, List<ExpenseCategoryDto>>
{
    private readonly IAppDbContext _db;
    public GetExpenseCategoriesQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<ExpenseCategoryDto>> Handle(GetExpenseCategoriesQuery req, CancellationToken ct) =>
        await _db.ExpenseCategories
            .OrderBy(x => x.Name)
            .Select(x => new ExpenseCategoryDto(x.Id, x.Name))
            .ToListAsync(ct);
}
