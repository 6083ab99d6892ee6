/*
 * Requests the salary payments of one accounting cycle, given by its id.
 */
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record GetSalaryPaymentsQuery(Guid CycleId) : IRequest<List<SalaryPaymentDto>>;
