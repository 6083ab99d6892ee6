/*
 * Immutable record bundling a station header, partner name and contact, ledger entries and final
 * balance.
 */
using MediatR;

namespace FuelStation.Application.Features.Reports;
public record PartnerStatementDto(
    StationHeaderDto       Station,
    string                 PartnerName,
    string                 PartnerContact,
    List<PartnerLedgerEntry> Entries,
    decimal                FinalBalance,
    DateOnly?              FromDate = null,
    DateOnly?              ToDate   = null);
