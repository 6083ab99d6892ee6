/*
 * Immutable record holding one partner's percentage, cycle profit, deposits, withdrawals, and
 * previous and final balances.
 */
namespace FuelStation.Application.Features.Reports;

public record PartnerCycleRow(
    string PartnerName,
    decimal Percent,
    decimal CycleProfit,
    decimal Deposits,
    decimal Withdrawals,
    decimal PreviousBalance,
    decimal FinalBalance);
