/*
 * Positional records carrying salary payment and employee advance data; an advance's SettledDate
 * may be null, unlike its Date.
 */
namespace FuelStation.Application.Features.Accounting.Financials;

public record SalaryPaymentDto(Guid Id, Guid CycleId, Guid EmployeeId, string EmployeeName, decimal Amount, DateOnly Date);
public record EmployeeAdvanceDto(Guid Id, Guid EmployeeId, string EmployeeName, decimal Amount, DateOnly Date, bool Settled, DateOnly? SettledDate);
