using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

/// <summary>
/// Expenses are asked for one accounting cycle at a time.
/// </summary>
public record GetExpensesQuery(Guid CycleId) : IRequest<List<ExpenseDto>>;
