namespace FuelStation.Application.Common.Interfaces;

/// <summary>
/// Marks a command that LicenseGuardBehavior lets through while the licence is invalid
/// (activating a licence, starting the trial).
/// </summary>
public interface IBypassLicenseGuard
{
}
