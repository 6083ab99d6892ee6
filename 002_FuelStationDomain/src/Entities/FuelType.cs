using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// A named fuel type (سولار, بنزين, كاز, ...) available at this station.
/// Admin-managed reference data.
/// </summary>
public class FuelType : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    // Navigation properties.
    public ICollection<Tank> Tanks { get; private set; } = new List<Tank>();

    public ICollection<FuelPrice> Prices { get; private set; } = new List<FuelPrice>();

    public ICollection<FreeLiters> FreeLiters { get; private set; } = new List<FreeLiters>();

    public ICollection<FuelPurchase> Purchases { get; private set; } = new List<FuelPurchase>();

    /// <summary>
    /// The collections list everything that refers to this fuel type.
    /// </summary>
    public ICollection<FuelAvailability> FuelAvailability { get; private set; } = new List<FuelAvailability>();
}
