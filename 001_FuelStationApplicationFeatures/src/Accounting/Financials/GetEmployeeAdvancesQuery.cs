/*
 * Requests a list of employee advances; EmployeeId defaults to null, UnsettledOnly to false.
 */
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record GetEmployeeAdvancesQuery(Guid? EmployeeId = null, bool UnsettledOnly = false) : IRequest<List<EmployeeAdvanceDto>>;
