namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Member order does not follow display order: OpeningBalance comes last despite appearing first in
/// a cycle.
/// </summary>
public enum LedgerRowType
{
    CycleHeader,
    Profit,
    Deposit,
    Withdrawal,
    ClosingBalance,
    OpeningBalance,
    SalesInvoice,
    Settlement,
}
