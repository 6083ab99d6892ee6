using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;

namespace FuelStation.Application.Features.Accounting.Cycles;

public record OpenNewCycleCommand(
    Guid StationId,
    CycleType Type,
    DateOnly StartDate
) : IRequest<Guid>, IRequirePermission
{
    /// <summary>
    /// Opening a cycle requires Cycle.Manage, separate from employee permissions.
    /// </summary>
    public string RequiredPermission => "Cycle.Manage";
}
