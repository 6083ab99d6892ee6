using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Generates fuel consumption report for a specific station and date range.
/// Includes breakdown by month and fuel type showing:
/// - Real purchases (Type = "Entry")
/// - Physical losses (losses-test)
/// - Litres sold via credit (premium movements)
/// - Balance = Purchases - Losses - Sold
/// </summary>
/// <param name="StationId">Station identifier</param>
/// <param name="From">Start date for the report</param>
/// <param name="To">End date for the report</param>
public record GetFuelConsumptionReportQuery(
    Guid StationId,
    DateOnly From,
    DateOnly To) : IRequest<FuelConsumptionReportDto>;
