using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Generates fuel consumption report for a specific station and date range.
/// Covers the closed cycles within the range, broken down by fuel type:
/// - Litres distributed (meter movement)
/// - Free litres
/// - Litres sold = max(0, Distributed - Free), sell price and revenue
/// - Grand totals over all cycles
/// </summary>
/// <param name="StationId">Station identifier</param>
/// <param name="From">Start date for the report</param>
/// <param name="To">End date for the report</param>
public record GetFuelConsumptionReportQuery(
    Guid StationId,
    DateOnly From,
    DateOnly To) : IRequest<FuelConsumptionReportDto>;
