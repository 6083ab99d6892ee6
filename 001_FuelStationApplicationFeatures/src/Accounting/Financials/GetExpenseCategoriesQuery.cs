/*
 * Parameterless MediatR request whose reply is a list of expense category DTOs.
 */
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record GetExpenseCategoriesQuery() : IRequest<List<ExpenseCategoryDto>>;
