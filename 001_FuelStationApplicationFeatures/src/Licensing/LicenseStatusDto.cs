/*
 * Carries a station's license state to callers: validity, activation, trial window, expiry and
 * days remaining.
 */
namespace FuelStation.Application.Features.Licensing;

public record LicenseStatusDto(
    bool IsValid,
    bool IsActivated,
    bool IsTrialActive,
    DateOnly? TrialEndDate,
    DateOnly? Expires,
    int DaysRemaining,
    string Fingerprint,
    DateOnly? TrialStartDate);
