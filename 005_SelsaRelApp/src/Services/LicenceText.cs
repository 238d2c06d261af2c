/*
 * Turns LicenceStatus and LicenceClaims into display strings and keeps no state. Each method first
 * picks its wording from State, then refines it with claims such as Edition and Offline and with
 * RenewalDue and DaysLeft. Instants are converted to local time and formatted with the invariant
 * culture. Day counts use the current culture's N0 format, and negative counts show as zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SelsaRel.Licensing;

namespace SelsaRel.App.Services;

/// <summary>Licence wording shared by the title suffix, the About and Licence dialogs and the command line
/// — so every surface speaks in one voice. Times are shown in local time.</summary>
public static class LicenceText
{
    /// <summary>How seats are counted.</summary>
    public const string SeatHelp =
        "Each computer takes a seat; on a shared Windows server (Remote Desktop, Citrix, Azure Virtual Desktop) each user does. Cloned PCs must be sysprepped.";

    /// <summary>Advice after a failed activation, beyond the error code itself (empty when the code says
    /// enough).</summary>
    public static string FailureAdvice(string errorCode, bool canBuy, bool hasLicence) => errorCode switch
    {
        "network" => " Check the connection, or activate offline below.",
        "seats_full" => " Remove a machine in the account portal (Manage machines online) to free its seat, then activate again.",
        "trial_used" => (canBuy ? " Use Buy a perpetual licence below, or activate a Pro licence key." : "")
            + (hasLicence ? " The licence already on this computer was kept." : ""),
        _ => ""
    };

    /// <summary>Compact trial marker for the title/status suffix.</summary>
    public static string TrialTag(int? daysLeft) => daysLeft switch
    {
        null => "TRIAL",
        1 => "TRIAL · 1 DAY LEFT",
        _ => $"TRIAL · {Math.Max(0, daysLeft.Value).ToString("N0", CultureInfo.CurrentCulture)} DAYS LEFT"
    };

    /// <summary>The status-chip suffix: a small word in the title and in the status-bar chip.</summary>
    public static string TitleSuffix(LicenceStatus? status) => status switch
    {
        { State: LicenceState.TrialActive } => status.DaysLeft == null
            ? "Trial"
            : "Trial, " + DaysLeft(status.DaysLeft),
        { State: LicenceState.ProActive } when status.RenewalDue =>
            IsOfflineFile(status) ? "Renew licence file" : "Check-in needed",
        _ => ""
    };

    /// <summary>Short state label for surfaces with enough room (About).</summary>
    public static string StateTag(LicenceStatus status) => status.State switch
    {
        LicenceState.Unlicensed => status.TokenUnreadable
            ? "LICENCE FILE BUSY"
            : "NOT LICENSED",
        LicenceState.Invalid => "LICENCE NOT VALID",
        LicenceState.VersionNotCovered => "VERSION NOT COVERED",
        LicenceState.TrialActive => TrialTag(status.DaysLeft),
        LicenceState.TrialEnded => "TRIAL ENDED",
        LicenceState.ProActive when status.RenewalDue =>
            "PRO · " + RenewalTag(status),
        LicenceState.ProActive => "PRO",
        LicenceState.CheckInRequired => IsOfflineFile(status) ? "LICENCE FILE EXPIRED" : "CHECK-IN NEEDED",
        _ => status.State.ToString().ToUpperInvariant()
    };

    /// <summary>Wording for a renewal that is due: a licence file to renew, or a check-in.</summary>
    public static string RenewalTag(LicenceStatus status) =>
        IsOfflineFile(status) ? "RENEW LICENCE FILE" : "CHECK-IN NEEDED";

    /// <summary>The licence page's deadline row: trial end, file expiry, or next check-in — per edition.</summary>
    public static (string Label, string Value) EndsRow(LicenceStatus status)
    {
        var claims = status.Claims;
        // Without claims, or in a state where the claims don't apply, both label and value are
        // empty, so the row shows blank.
        if (claims == null || status.State is LicenceState.Unlicensed or LicenceState.Invalid or LicenceState.VersionNotCovered)
            return ("", "");
        if (claims.Edition == LicenceEdition.Trial)
        {
            // For a trial, the label distinguishes ended from ends. The days left are appended
            // only while State is TrialActive, for example "<local time> · 3 days left".
            return status.EndsAt is { } trialEnd
                ? (status.State == LicenceState.TrialEnded ? "TRIAL ENDED" : "TRIAL ENDS",
                   LocalTime(trialEnd) + (status.State == LicenceState.TrialActive ? " · " + DaysLeft(status.DaysLeft) : ""))
                : ("", "");
        }
        if (claims.Offline)
        {
            // For an offline file, a missing EndsAt means a permanent file that never expires.
            return status.EndsAt is { } fileExpiry
                ? (status.State == LicenceState.CheckInRequired ? "FILE EXPIRED" : "FILE EXPIRES", LocalTime(fileExpiry))
                : ("FILE EXPIRES", "Never (a permanent licence file)");
        }
        // For an online licence, EndsAt is the check-in deadline; when there is none, the row says
        // no check-in is needed.
        return status.EndsAt is { } checkIn
            ? (status.State == LicenceState.CheckInRequired ? "CHECK-IN WAS DUE" : "CHECK IN BY", LocalTime(checkIn))
            : ("CHECK-IN", "Not needed");
    }

    /// <summary>Whether the licence state needs attention right now (locked, trial nearly over, renewal due)
    /// — decides whether the status-bar chip colours it as a warning.</summary>
    public static bool StateIsWarning(LicenceStatus? status) =>
        status is { IsLocked: true }
        || status is { State: LicenceState.TrialActive, DaysLeft: <= 2 }
        || status is { RenewalDue: true };

    /// <summary>
    /// Every edition other than Pro is named as a trial.
    /// </summary>
    public static string Edition(LicenceClaims claims) =>
        claims.Edition == LicenceEdition.Pro ? "SelsaRel Pro" : "SelsaRel trial";

    /// <summary>"12.x" — the major version this licence covers.</summary>
    public static string Coverage(LicenceClaims claims) =>
        claims.MajorVersion.ToString(CultureInfo.InvariantCulture) + ".x";

    /// <summary>The key shown only by its last four characters.</summary>
    public static string MaskedKey(LicenceClaims claims) => "•••• " + claims.KeyLast4;

    /// <summary>A token instant as local "yyyy-MM-dd HH:mm" (used where the time of day matters).</summary>
    public static string LocalTime(DateTimeOffset moment) =>
        moment.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>A token instant as local "yyyy-MM-dd" (used where only the day matters).</summary>
    public static string Date(DateTimeOffset moment) =>
        moment.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>One-line licence state for the About dialog and the search results.</summary>
    public static string Line(LicenceStatus status)
    {
        var claims = status.Claims;
        // Missing claims give "Not licensed" in any state except Invalid; for example,
        // TrialEnded without claims also reads "Not licensed".
        if (claims == null || status.State is LicenceState.Unlicensed or LicenceState.Invalid)
            return status.State == LicenceState.Invalid ? "Licence not valid on this computer" : "Not licensed";

        string edition = Edition(claims);
        // ProActive and any state not listed use the default wording, edition plus coverage.
        // CheckInRequired adds wording that depends on Offline.
        string who = status.State switch
        {
            LicenceState.TrialActive => $"{edition} · {DaysLeft(status.DaysLeft)}",
            LicenceState.TrialEnded => $"{edition} · ended",
            LicenceState.VersionNotCovered => $"{edition} for {Coverage(claims)} · doesn't cover this version",
            LicenceState.CheckInRequired =>
                $"{edition} for {Coverage(claims)}" + (claims.Offline ? " · licence file expired" : " · check-in needed"),
            _ => $"{edition} for {Coverage(claims)}"
        };
        // The holder is appended only when it is not blank.
        return string.IsNullOrWhiteSpace(claims.Holder) ? who : $"{who} · licensed to {claims.Holder}";
    }

    /// <summary>The Licence summary field: edition, coverage, time left, and whether it is online or offline.</summary>
    public static string EditionSummary(LicenceStatus status)
    {
        var claims = status.Claims;
        // Without claims the summary explains itself in parentheses. An unreadable token takes
        // precedence over the state name.
        if (claims == null)
            return "None (" + (status.TokenUnreadable ? "licence file couldn't be read" : StateName(status.State)) + ")";
        // Example: Pro, online, ProActive with RenewalDue gives "Pro, covers 12.x, online,
        // check-in due".
        var parts = new List<string> { claims.Edition == LicenceEdition.Pro ? "Pro" : "Trial" };
        if (claims.Edition == LicenceEdition.Pro)
            parts.Add("covers " + Coverage(claims));
        if (status.State == LicenceState.TrialActive)
            parts.Add(DaysLeft(status.DaysLeft));
        parts.Add(claims.Offline ? "offline" : "online");
        // States other than TrialActive and ProActive add their name to the summary. An offline licence
        // that needs a check-in reads "licence file expired" instead.
        if (status.State is not (LicenceState.TrialActive or LicenceState.ProActive))
            parts.Add(status.State == LicenceState.CheckInRequired && claims.Offline ? "licence file expired" : StateName(status.State));
        if (status.RenewalDue)
            parts.Add(claims.Offline ? "licence file expiring" : "check-in due");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Missing claims count as an online licence.
    /// </summary>
    private static bool IsOfflineFile(LicenceStatus status) => status.Claims?.Offline == true;

    /// <summary>
    /// null gives "trial" and 1 gives the singular form. Negative values show as "0 days left", and
    /// 1234 shows as "1,234 days left" in a culture that groups with commas.
    /// </summary>
    public static string DaysLeft(int? days) => days switch
    {
        null => "trial",
        1 => "1 day left",
        _ => Math.Max(0, days.Value).ToString("N0", CultureInfo.CurrentCulture) + " days left"
    };

    /// <summary>
    /// States not listed fall back to the enum name.
    /// </summary>
    private static string StateName(LicenceState state) => state switch
    {
        LicenceState.Unlicensed => "not licensed",
        LicenceState.Invalid => "licence not valid",
        LicenceState.VersionNotCovered => "version not covered",
        LicenceState.TrialActive => "trial",
        LicenceState.TrialEnded => "trial ended",
        LicenceState.ProActive => "active",
        LicenceState.CheckInRequired => "check-in required",
        _ => state.ToString()
    };
}
