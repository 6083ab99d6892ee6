using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Effective-dated percentage share of a partner in the station's profit.
/// </summary>
public class PartnerShare : BaseEntity
{
    public Guid PartnerId { get; set; }

    public decimal Percent { get; set; }

    /// <summary>
    /// Null ToDate means the share is open-ended.
    /// </summary>
    public DateOnly FromDate { get; set; }

    public DateOnly? ToDate { get; set; }

    // Navigation properties.
    public Partner Partner { get; set; } = null!;
}
