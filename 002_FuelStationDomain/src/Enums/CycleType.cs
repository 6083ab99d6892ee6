namespace FuelStation.Domain.Enums;

/// <summary>
/// Accounting cycle frequency (monthly, quarterly, semi-annual, annual).
/// </summary>
public enum CycleType
{
    Monthly = 1,

    Quarterly = 2,

    SemiAnnual = 3,

    /// <summary>
    /// The values start at 1, so 0 is not a valid type.
    /// </summary>
    Annual = 4,

    Daily = 5
}
