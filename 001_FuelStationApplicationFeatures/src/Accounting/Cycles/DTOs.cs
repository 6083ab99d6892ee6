/*
 * Immutable records holding accounting cycle details and per-fuel-type figures; being records,
 * they compare by value.
 */
using FuelStation.Domain.Enums;

namespace FuelStation.Application.Features.Accounting.Cycles;

/// <summary>
/// EndDate is nullable, so a cycle can exist without an end date.
/// </summary>
public record CycleDto(
    Guid Id,
    CycleType Type,
    DateOnly StartDate,
    DateOnly? EndDate,
    CycleStatus Status,
    string StatusLabel);

public record FuelTypeBreakdownRow(
    string FuelTypeName,
    decimal Distributed,
    decimal Free,
    decimal Sold,
    decimal SellPrice,
    decimal Revenue,
    decimal PurchaseCost,
    decimal NetProfit);
