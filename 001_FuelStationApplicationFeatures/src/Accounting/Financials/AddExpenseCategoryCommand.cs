/*
 * Creates an expense category from a name alone. The command carries the name and declares
 * FinancialEntry.Manage, and the handler adds a new ExpenseCategory, saves it and returns its Id.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record AddExpenseCategoryCommand(string Name) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class AddExpenseCategoryCommandHandler : IRequestHandler<AddExpenseCategoryCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddExpenseCategoryCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddExpenseCategoryCommand req, CancellationToken ct)
    {
        var cat = new ExpenseCategory { Name = req.Name };
        _db.ExpenseCategories.Add(cat);
        await _db.SaveChangesAsync(ct);
        // The handler never sets Id, so the value returned is whatever the entity holds after the
        // save.
        return cat.Id;
    }
}
