using FuelStation.Domain.Common;

namespace FuelStation.Domain.Entities;

/// <summary>
/// Per-station license record: a 6-month trial clock, later converted to an
/// activated license carrying a signed token (spec D-06, section 6.5).
/// Derived properties are computed members (never persisted).
/// </summary>
public class License : BaseEntity
{
    public Guid StationId { get; set; }

    public DateOnly? TrialStartDate { get; set; }

    public string? Token { get; set; }

    public string? Fingerprint { get; set; }

    /// <summary>
    /// Used only once the license is activated. Without it a valid state falls back to the trial.
    /// </summary>
    public DateOnly? Expires { get; set; }

    public DateTime? ActivatedAt { get; set; }

    /// <summary>
    /// Computed: an activated license is present only when the signed
    /// <see cref="Token"/> has been entered and <see cref="ActivatedAt"/> is set
    /// (spec D-06); <see cref="ActivatedAt"/> alone is not sufficient.
    /// </summary>
    public bool IsActivated => !string.IsNullOrEmpty(Token) && ActivatedAt.HasValue;

    /// <summary>Computed: a trial is active only until <see cref="TrialEndDate"/> elapses.</summary>
    public bool IsTrialActive =>
        TrialStartDate.HasValue
        && DateOnly.FromDateTime(DateTime.Today) <= TrialEndDate;

    /// <summary>Computed: trial-start date + 6 months (spec D-06); independent of any token/activation.</summary>
    public DateOnly? TrialEndDate => TrialStartDate?.AddMonths(6);

    /// <summary>Computed: when activated with an expiry date, valid iff today is within Expires; otherwise valid only while the trial window is active.</summary>
    public bool IsValid =>
        IsActivated && Expires.HasValue
            ? DateOnly.FromDateTime(DateTime.Today) <= Expires.Value
            : IsTrialActive;

    /// <summary>Computed: days left until the currently-in-effect expiry date (the activation <see cref="Expires"/>, else the trial end), clamped to zero at the minimum.</summary>
    public int DaysRemaining
    {
        get
        {
            // An activated license with no Expires returns 0 days here, while IsValid then uses
            // the trial.
            var effectiveExpiry = IsActivated ? Expires : TrialEndDate;

            if (!effectiveExpiry.HasValue)
            {
                return 0;
            }

            // Counts calendar days between dates. Example: expiry the 10th, today the 7th gives 3.
            var remaining = effectiveExpiry.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber;
            // Past expiry returns zero, never a negative count.
            return Math.Max(0, remaining);
        }
    }
}
