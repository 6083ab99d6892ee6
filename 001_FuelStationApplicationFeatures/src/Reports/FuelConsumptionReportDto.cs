using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Reports;

// ── Output DTOs ──

public record FuelTypeRow(
    string FuelTypeName,
    decimal Distributed,
    decimal Free,
    decimal Sold,
    decimal SellPrice,
    decimal Revenue);

/// <summary>
/// One row per accounting cycle. CycleTotalRevenue is stored rather than computed, so whoever builds
/// the row must keep it matching its FuelTypes.
/// </summary>
public record FuelCycleRow(
    DateOnly StartDate,
    DateOnly EndDate,
    List<FuelTypeRow> FuelTypes,
    decimal CycleTotalRevenue);

/// <summary>
/// The grand totals are plain fields, and no grand total for free litres is carried.
/// </summary>
public record FuelConsumptionReportDto(
    StationHeaderDto Station,
    DateOnly FromDate,
    DateOnly ToDate,
    List<FuelCycleRow> Cycles,
    decimal GrandTotalDistributed,
    decimal GrandTotalSold,
    decimal GrandTotalRevenue);
