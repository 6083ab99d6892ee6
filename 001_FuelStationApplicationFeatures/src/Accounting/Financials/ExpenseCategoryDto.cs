/*
 * Id and name of an expense category, carried as a read model.
 */
namespace FuelStation.Application.Features.Accounting.Financials;

public record ExpenseCategoryDto(
    Guid Id,
    string Name);
