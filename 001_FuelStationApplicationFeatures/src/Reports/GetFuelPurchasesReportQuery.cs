using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to retrieve fuel purchases report for a specific station.
/// Returns real purchases from TanksMovements (Type "Entry"), aggregated by month, 
/// with breakdown by fuel type including volumes, costs, and unit costs.
/// </summary>
/// <param name="StationId">The station ID to generate the purchases report for</param>
public record GetFuelPurchasesReportQuery(Guid StationId) : IRequest<FuelPurchasesReportDto>;
