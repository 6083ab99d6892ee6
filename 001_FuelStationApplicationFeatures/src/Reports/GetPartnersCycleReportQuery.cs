using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to generate a complete cycle report for all partners in a station.
/// Includes each partner's percent, cycle profit, deposits, withdrawals, previous and final balances.
/// </summary>
/// <param name="CycleId">The accounting cycle to report on</param>
/// <param name="StationId">The station whose cycles the balances cover</param>
public record GetPartnersCycleReportQuery(
    Guid CycleId,
    Guid StationId) : IRequest<PartnersCycleReportDto>;
