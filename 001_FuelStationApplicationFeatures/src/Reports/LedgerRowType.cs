namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Member order does not follow display order: OpeningBalance comes after ClosingBalance despite
/// appearing first in a statement.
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
