/*
 * The entitlement one evaluation arrives at: the state, the claims it rests on, the time left and
 * the message for the user. A record, so the manager and its host can tell a changed status from
 * a repeated one by value.
 */
namespace SelsaRel.Licensing;

/// <summary>What the application may do under its licence right now, and what to tell the user.</summary>
public sealed record LicenceStatus(
    LicenceState State,
    LicenceClaims? Claims,
    int? DaysLeft,
    DateTimeOffset? EndsAt,
    bool RenewalDue,
    string Message)
{
    /// <summary>Only an active trial or an active Pro licence lets the application run.</summary>
    public bool IsLocked => State is not (LicenceState.TrialActive or LicenceState.ProActive);

    /// <summary>True when no read of the licence file has succeeded yet in this process.</summary>
    public bool TokenUnreadable { get; init; }
}
