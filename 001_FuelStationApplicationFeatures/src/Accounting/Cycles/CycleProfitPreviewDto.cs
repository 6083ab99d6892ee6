/*
 * Holds one cycle's liters, income, costs and profit figures, with per-fuel-type and per-partner
 * rows, as plain values with no calculation of its own.
 */
namespace FuelStation.Application.Features.Accounting.Cycles;

/// <summary>
/// Positional record, so equality compares every member; the two lists compare by their own Equals,
/// which for ordinary lists means by reference.
/// </summary>
public record CycleProfitPreviewDto(
    Guid CycleId,
    decimal TotalDistributedLiters,
    decimal TotalSoldLiters,
    decimal FuelRevenue,
    decimal ExtraIncome,
    decimal Expenses,
    decimal Salaries,
    decimal Advances,
    decimal FuelPurchasesCost,
    decimal FuelShortageCost,
    decimal CarryForwardIn,
    decimal GrossProfit,
    decimal NetProfit,
    decimal CarryForwardOut,
    decimal DistributableProfit,
    IReadOnlyList<FuelTypeBreakdownRow> FuelBreakdown,
    IReadOnlyList<PartnerSharePreviewDto> PartnerShares,
    decimal TotalCosts,
    decimal TotalFreeLiters);
