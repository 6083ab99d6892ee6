using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to generate free liters report showing full movement history.
/// 
/// REPORT STRUCTURE:
/// 1. DailyMovements: CHRONOLOGICALLY ORDERED (ASC) day-by-day history of every fuel purchase, credit sale, and debt payment
/// 2. VolumeLeak: Calculated gap between measured fuel (purchased) and processed fuel (sold)
/// 3. DayTotals: Aggregated totals per FuelType-Day combination (for financial closing)
/// 
/// This enables managers to see community health trends over time, not just instantaneous balances.
/// </summary>
/// <param name="StationId">The gas station identifier</param>
/// <param name="From">Start date for the report period</param>
/// <param name="To">End date for the report period</param>
/// <param name="FuelTypeId">Optional fuel type filter. If null, includes all fuel types</param>
public record GetFreeLitersReportQuery(
    Guid StationId,
    DateOnly From,
    DateOnly To,
    Guid? FuelTypeId) : IRequest<FreeLitersReportDto>;
