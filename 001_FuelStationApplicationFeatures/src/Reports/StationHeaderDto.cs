/*
 * Carries a station's name and currency as an immutable record.
 */
namespace FuelStation.Application.Features.Reports;

public record StationHeaderDto(string Name, string Currency);
