using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A tank (a fuel tank belonging to the station).
/// Reference data (not cycle-scoped).
/// </summary>
public class Tank : BaseEntity
{
    public Guid FuelTypeId { get; set; }

    public Guid StationId { get; set; }

    /// <summary>
    /// Capacity and Stock are kept as separate figures.
    /// </summary>
    public decimal Capacity { get; set; }

    /// <summary>
    /// The tank's stock quantity.
    /// </summary>
    public decimal Stock { get; set; }

    // Navigation properties.
    public FuelType FuelType { get; set; } = null!;

    public Station Station { get; set; } = null!;

    public ICollection<Pump> Pumps { get; private set; } = new List<Pump>();

    /// <summary>
    /// Deliveries into this tank.
    /// </summary>
    public ICollection<FuelPurchase> Purchases { get; private set; } = new List<FuelPurchase>();
}
