/*
 * Turns a stored token and the local state into the entitlement. ProblemFor says whether a token
 * may be used on this computer at all; Describe words a problem for the user; EffectiveTime guards
 * against a clock set back; Evaluate combines them with the edition, the major version and the
 * licence's times into one LicenceStatus.
 */
using System.Globalization;

namespace SelsaRel.Licensing;

internal static class LicenceEvaluator
{
    /// <summary>The product name a token must carry.</summary>
    internal const string Product = "SelsaRel";

    /// <summary>How far a licence's issue time may lie ahead of this computer's clock before the licence reads as not for this time.</summary>
    internal static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(1);

    /// <summary>How long before a check-in deadline or a licence file's expiry the renewal is due.</summary>
    internal static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(7);

    /// <summary>The first problem that keeps a token from being used on this computer, or None.</summary>
    public static LicenceProblem ProblemFor(TokenCheck check, IMachineIdentity machine) => check.Problem switch
    {
        TokenProblem.Malformed => LicenceProblem.Malformed,
        TokenProblem.UnknownKey => LicenceProblem.UnknownKey,
        TokenProblem.BadSignature => LicenceProblem.BadSignature,
        _ when !string.Equals(check.Claims!.Product, Product, StringComparison.Ordinal) => LicenceProblem.OtherProduct,
        _ when !string.Equals(check.Claims!.MachineId, machine.MachineId, StringComparison.Ordinal) => LicenceProblem.OtherMachine,
        _ => LicenceProblem.None,
    };

    /// <summary>The user's explanation of a problem; <paramref name="online" /> picks the remedy for an activated licence over the one for a licence file.</summary>
    public static string Describe(LicenceProblem problem, LicenceClaims? claims, bool online) => problem switch
    {
        LicenceProblem.Malformed => "That isn't a complete SelsaRel licence. Import the .unzlic file itself, or paste the whole token.",
        LicenceProblem.UnknownKey => "That licence wasn't issued by the SelsaRel licence service, so it can't be used.",
        LicenceProblem.BadSignature => "That licence has been changed since it was issued, so it can't be used.",
        LicenceProblem.OtherProduct => "That licence is for another product.",
        LicenceProblem.OtherMachine => $"That licence is for another computer ({claims?.MachineName})."
            + (online ? " Activate your key on this computer instead." : " Make a licence file for this computer on the portal's offline page."),
        _ => "",
    };

    /// <summary>The later of the clock and the stored high-water, so setting the clock back gains no time.</summary>
    public static DateTimeOffset EffectiveTime(DateTimeOffset now, LicenceLocalState state) =>
        now > state.HighWater ? now : state.HighWater;

    public static LicenceStatus Evaluate(
        string? token, LicenceLocalState state, DateTimeOffset now, int appMajor, IMachineIdentity machine, LicenceKeyRing keys)
    {
        if (token is null)
        {
            return new LicenceStatus(LicenceState.Unlicensed, null, null, null, false,
                Note(state) + "SelsaRel isn't activated on this computer. Enter a licence key or import a licence file.");
        }

        var check = LicenceToken.Verify(token, keys);
        var problem = ProblemFor(check, machine);
        if (problem is LicenceProblem.Malformed or LicenceProblem.UnknownKey or LicenceProblem.BadSignature)
        {
            return new LicenceStatus(LicenceState.Unlicensed, null, null, null, false, Note(state) + Describe(problem, null, online: true));
        }

        var claims = check.Claims!;
        if (problem != LicenceProblem.None)
        {
            return new LicenceStatus(LicenceState.Invalid, claims, null, null, false, Describe(problem, claims, !claims.Offline));
        }

        // A trial covers its own major version only; Pro covers its version and every earlier one.
        var covered = claims.Edition == LicenceEdition.Trial ? appMajor == claims.MajorVersion : appMajor <= claims.MajorVersion;
        if (!covered)
        {
            return new LicenceStatus(LicenceState.VersionNotCovered, claims, null, null, false,
                $"This licence covers SelsaRel {claims.MajorVersion}.x"
                + (claims.Edition == LicenceEdition.Pro ? " and earlier" : "")
                + $"; this is SelsaRel {appMajor.ToString(CultureInfo.InvariantCulture)}.");
        }

        var time = EffectiveTime(now, state);
        if (claims.IssuedAt - time > ClockTolerance)
        {
            return new LicenceStatus(LicenceState.Invalid, claims, null, null, false,
                "This licence was issued after the date this computer's clock shows. Set the clock right and try again.");
        }

        if (claims.Edition == LicenceEdition.Trial)
        {
            return claims.ExpiresAt is { } trialEnd && time >= trialEnd
                ? new LicenceStatus(LicenceState.TrialEnded, claims, 0, trialEnd, false, "The trial has ended. Buy a licence to go on using SelsaRel.")
                : new LicenceStatus(LicenceState.TrialActive, claims, DaysUntil(claims.ExpiresAt, time), claims.ExpiresAt, false, "SelsaRel trial.");
        }

        if (claims.LeaseUntil is { } until && time >= until)
        {
            return new LicenceStatus(LicenceState.CheckInRequired, claims, 0, until, false, claims.Offline
                ? "The licence file has expired. Make a new one on the portal's offline page and import it."
                : "SelsaRel needs to check in with the licence service. Connect to the internet and choose Check now.");
        }

        var renewalDue = claims.LeaseUntil is { } end && end - time <= RenewalWindow;
        var message = !renewalDue ? "SelsaRel Pro is active."
            : claims.Offline ? "SelsaRel Pro is active. The licence file expires soon: make a new one on the portal's offline page."
            : "SelsaRel Pro is active. It hasn't reached the licence service for a while: connect to the internet to check in.";
        return new LicenceStatus(LicenceState.ProActive, claims, DaysUntil(claims.LeaseUntil, time), claims.LeaseUntil, renewalDue, message);
    }

    /// <summary>Whole days left, rounded up; null without an end.</summary>
    private static int? DaysUntil(DateTimeOffset? end, DateTimeOffset time) =>
        end is { } e ? (int)Math.Ceiling((e - time).TotalDays) : null;

    /// <summary>The service's last word on this computer, if any, to lead the message.</summary>
    private static string Note(LicenceLocalState state) =>
        string.IsNullOrWhiteSpace(state.LastServerMessage) ? "" : state.LastServerMessage.Trim() + " ";
}
