/*
 * Immutable records that shape a fuel purchases report: a station header, one row per purchase,
 * report-wide quantity, cost and shortage totals, and a summary list per fuel type.
 */
namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Fuel Purchases Report
/// </summary>
public record FuelPurchasesReportDto(
    StationHeaderDto Station,
    List<FuelPurchaseReportRow> Purchases,
    decimal TotalQty,
    decimal TotalCost,
    decimal TotalShortageQty,
    decimal TotalShortageCost,
    List<FuelPurchaseTypeSummaryRow> ByFuelType);

public record FuelPurchaseReportRow(
    DateOnly Date,
    string FuelTypeName,
    decimal Qty,
    decimal ReceivedQty,
    decimal ShortageQty,
    decimal ShortageCost,
    decimal UnitCost,
    decimal TotalCost);

/// <summary>
/// Aggregate per fuel type; unlike the purchase rows, it carries no shortage figures.
/// </summary>
public record FuelPurchaseTypeSummaryRow(
    string FuelTypeName,
    decimal TotalQty,
    decimal TotalReceivedQty,
    decimal TotalCost);
