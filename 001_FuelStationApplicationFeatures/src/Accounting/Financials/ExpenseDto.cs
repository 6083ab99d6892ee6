/*
 * Expense read model carrying the category name alongside its Id.
 */
namespace FuelStation.Application.Features.Accounting.Financials;

public record ExpenseDto(
    Guid Id,
    Guid CycleId,
    Guid CategoryId,
    string CategoryName,
    decimal Amount,
    DateOnly Date,
    string? Notes);
