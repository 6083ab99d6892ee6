/*
 * Report data for free fuel liters at a station over a date range, with one row per cycle entry.
 */
namespace FuelStation.Application.Features.Reports;

public record FreeLitersReportRow(
    DateOnly CycleStartDate,
    DateOnly? CycleEndDate,
    string FuelTypeName,
    decimal Liters,
    decimal LumpValue,
    string Reason);

/// <summary>
/// TotalLiters and TotalLumpValue are stored rather than computed, so whoever builds this must keep
/// them matching Rows.
/// </summary>
public record FreeLitersReportDto(
    StationHeaderDto Station,
    DateOnly FromDate,
    DateOnly ToDate,
    List<FreeLitersReportRow> Rows,
    decimal TotalLiters,
    decimal TotalLumpValue);
