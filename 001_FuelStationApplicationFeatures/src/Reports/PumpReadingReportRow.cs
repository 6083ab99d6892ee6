/*
 * Holds one pump's opening and closing readings and distributed amount for a report.
 */
namespace FuelStation.Application.Features.Reports;

/// <summary>
/// ClosingDate is nullable, but Closing always holds a decimal value.
/// </summary>
public record PumpReadingReportRow(
    string PumpCode, string FuelTypeName, decimal Opening, DateOnly OpeningDate,
    decimal Closing, DateOnly? ClosingDate, decimal Distributed);
