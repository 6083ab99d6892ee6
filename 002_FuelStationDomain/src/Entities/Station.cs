/*
 * Holds a station's settings and defaults. Its tanks, cycles and per-fuel availability rows link
 * back through StationId.
 */
using FuelStation.Domain.Common;
using FuelStation.Domain.Enums;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A station (or multiple stations).
/// </summary>
public class Station : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stored as free text.
    /// </summary>
    public string Currency { get; set; } = "IQD";

    /// <summary>
    /// This is the station's default frequency. AccountingCycle.Type is a separate field.
    /// </summary>
    public CycleType CycleType { get; set; } = CycleType.Monthly;

    public TimeOnly? OpeningTime { get; set; }

    public TimeOnly? ClosingTime { get; set; }

    /// <summary>
    /// Defaults to true, so advances count against profit unless this is switched off.
    /// </summary>
    public bool DeductAdvancesFromProfit { get; set; } = true;

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    /// <summary>
    /// Defaults to true and is not derived from OpeningTime or ClosingTime here.
    /// </summary>
    public bool IsOpen { get; set; } = true;

    //  Navigation collections declared for EF Core configuration.
    public ICollection<Tank> Tanks { get; private set; } = new List<Tank>();

    public ICollection<AccountingCycle> AccountingCycles { get; private set; } = new List<AccountingCycle>();

    public ICollection<FuelAvailability> FuelAvailability { get; private set; } = new List<FuelAvailability>();
}
