/*
 * Classifies tank movements; numbering starts at 1, so zero has no name.
 */
namespace FuelStation.Application.Features.Reports;

public enum TankMovementType
{
    Purchase = 1,
    Sale = 2,
    Free = 3,
}
