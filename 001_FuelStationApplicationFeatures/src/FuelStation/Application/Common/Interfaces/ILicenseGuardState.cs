/*
 * Holds a license-validity flag that Update sets, with a Changed event for listeners.
 */
namespace FuelStation.Application.Common.Interfaces;

public interface ILicenseGuardState
{
    bool IsValid { get; }

    event EventHandler? Changed;

    void Update(bool isValid);
}
