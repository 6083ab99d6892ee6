/*
 * MediatR request to close one accounting cycle by id; it returns a Guid and requires the
 * Cycle.Close permission.
 */
using MediatR;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Accounting.Cycles;

public record CloseCycleCommand(Guid CycleId) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Cycle.Close";
}
