/*
 * Positional record carrying one cycle's id, date range, cycle type, per-partner rows and the
 * station header.
 */
using FuelStation.Domain.Enums;
using MediatR;
namespace FuelStation.Application.Features.Reports;
public record PartnersCycleReportDto(
    StationHeaderDto    Station,
    Guid                CycleId,
    DateOnly            StartDate,
    DateOnly            EndDate,
    CycleType           CycleType,
    List<PartnerCycleRow> Rows,
    decimal             TotalPercent,
    decimal             TotalCycleProfit,
    decimal             TotalDeposits,
    decimal             TotalWithdrawals,
    decimal             TotalPreviousBalance,
    decimal             TotalFinalBalance);
