using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A pump (meter) attached to a tank.
/// Reference data (not cycle-scoped).
/// </summary>
public class Pump : BaseEntity
{
    public Guid TankId { get; set; }

    /// <summary>
    /// Pump identifier text.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    // Navigation properties.
    public Tank Tank { get; set; } = null!;

    /// <summary>
    /// Holds per-cycle readings for this pump.
    /// </summary>
    public ICollection<PumpReading> Readings { get; private set; } = new List<PumpReading>();
}
