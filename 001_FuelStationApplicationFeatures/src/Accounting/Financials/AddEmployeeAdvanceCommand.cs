/*
 * Defines a request to record an employee advance that returns a Guid and declares
 * FinancialEntry.Manage as its required permission.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record AddEmployeeAdvanceCommand(Guid EmployeeId, decimal Amount, DateOnly Date)
    : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}
