namespace FuelStation.Domain.Enums;

/// <summary>
/// Type of a partner transaction.
/// </summary>
public enum PartnerTransactionType
{
    Deposit = 1,

    /// <summary>
    /// The values start at 1, so 0 is unset.
    /// </summary>
    Withdrawal = 2,

    /// <summary>
    /// Money returned by the partner; counted against the partner's balance.
    /// </summary>
    Refund = 3
}
