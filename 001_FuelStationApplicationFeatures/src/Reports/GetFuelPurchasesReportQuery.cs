using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to retrieve fuel purchases report for a specific station.
/// Returns every purchase into the station's tanks, newest first, with delivery shortage,
/// and a breakdown by fuel type including volumes and costs.
/// </summary>
/// <param name="StationId">The station ID to generate the purchases report for</param>
public record GetFuelPurchasesReportQuery(Guid StationId) : IRequest<FuelPurchasesReportDto>;
