using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A partner of the station with a (possibly zero) profit-share percentage.
/// Share percentage lives in <see cref="PartnerShare"/> effective-dated rows.
/// </summary>
public class Partner : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to empty rather than null.
    /// </summary>
    public string Contact { get; set; } = string.Empty;

    // Navigation properties.
    public ICollection<PartnerShare> Shares { get; private set; } = new List<PartnerShare>();

    /// <summary>
    /// Distributions hold settled amounts, and transactions hold deposits and withdrawals.
    /// </summary>
    public ICollection<PartnerDistribution> Distributions { get; private set; } = new List<PartnerDistribution>();

    public ICollection<PartnerTransaction> Transactions { get; private set; } = new List<PartnerTransaction>();
}
