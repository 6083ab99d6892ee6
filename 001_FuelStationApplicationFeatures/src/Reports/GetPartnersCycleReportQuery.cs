using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to generate a complete cycle report for all partners in a station.
/// Includes equity contributions, fuel consumption, credits, pending amounts, and final balances.
/// </summary>
/// <param name="CycleId">The shareholding cycle to report on</param>
/// <param name="StationId">The station context for liabilities calculation</param>
public record GetPartnersCycleReportQuery(
    Guid CycleId,
    Guid StationId) : IRequest<PartnersCycleReportDto>;
