/*
 * Positional record for one ledger line: date, description, debit, credit, balance and row type.
 */
using MediatR;

namespace FuelStation.Application.Features.Reports;
public record PartnerLedgerEntry(
    DateOnly      Date,
    string        Description,
    decimal       Debit,
    decimal       Credit,
    decimal       Balance,
    LedgerRowType RowType);
