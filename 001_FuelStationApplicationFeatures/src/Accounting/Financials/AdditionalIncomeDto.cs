/*
 * Read shape for an additional income entry tied to a cycle.
 */
namespace FuelStation.Application.Features.Accounting.Financials;

public record AdditionalIncomeDto(
    Guid Id,
    Guid CycleId,
    string Source,
    decimal Amount,
    DateOnly Date);
