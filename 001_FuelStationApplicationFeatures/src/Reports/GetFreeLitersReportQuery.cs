using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to generate the free liters report: the free-liters entries of the station's cycles
/// that start within the period, oldest cycle first, with their liters and lump-value totals.
/// </summary>
/// <param name="StationId">The fuel station identifier</param>
/// <param name="From">Start date for the report period</param>
/// <param name="To">End date for the report period</param>
/// <param name="FuelTypeId">Optional fuel type filter. If null, includes all fuel types</param>
public record GetFreeLitersReportQuery(
    Guid StationId,
    DateOnly From,
    DateOnly To,
    Guid? FuelTypeId) : IRequest<FreeLitersReportDto>;
