/*
 * Assembles fixed machine, build, licence and update values into plain text for bug reports. Lines
 * fixes the label order that ToText prints as one "Name: value" line each, while ToVersionInfo
 * prints a shorter subset. DescribeUpdates builds the text that callers pass as Updates, which
 * otherwise reads "unknown".
 */
using System.Globalization;
using SelsaRel.Updates;

namespace SelsaRel.App.Services;

/// <summary>One exactly reproducible text block for bug reports: what was exercised with, rather than anecdotes.</summary>
public sealed record DiagnosticsInfo(
    string AppVersion,
    string Commit,
    DateTimeOffset? CommitDate,
    string Windows,
    string Architecture,
    string Cpu,
    string Cores,
    string Memory,
    string DisplayScale,
    string Theme,
    string Licence,
    string Workers,
    string Runtime,
    string Updates = "unknown")
{
    /// <summary>
    /// A null or empty commit reads "unknown". The date suffix uses yyyy-MM-dd with the invariant
    /// culture, so reports match on every locale. Without a date, nothing is appended.
    /// </summary>
    public string Build
        => (string.IsNullOrEmpty(Commit) ? "unknown" : Commit)
            + (CommitDate is { } date ? " (" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")" : "");

    /// <summary>
    /// This order is the output order of ToText, and a field shows up in the full report only if it
    /// is listed here.
    /// </summary>
    public IReadOnlyList<(string Name, string Value)> Lines =>
    [
        ("SelsaRel", AppVersion),
        ("Build", Build),
        ("Windows", Windows),
        ("Architecture", Architecture),
        ("CPU", Cpu),
        ("Cores", Cores),
        ("Memory", Memory),
        ("Display scale", DisplayScale),
        ("Theme", Theme),
        ("Licence", Licence),
        ("Workers", Workers),
        ("Runtime", Runtime),
        ("Updates", Updates),
    ];

    public string ToText()
    {
        var text = new System.Text.StringBuilder();
        foreach (var (name, value) in Lines)
            text.Append(name).Append(": ").AppendLine(value);
        return text.ToString();
    }

    /// <summary>A short version block: version, build, Windows, licence and update state.</summary>
    public string ToVersionInfo()
        => "SelsaRel " + AppVersion + Environment.NewLine
            + "Build: " + Build + Environment.NewLine
            + "Windows: " + Windows + ", " + Architecture + Environment.NewLine
            + "Licence: " + Licence + Environment.NewLine
            + "Updates: " + Updates + Environment.NewLine;

    /// <summary>The Updates diagnostics line. This is machine text (bug report), so what matters here is precision: Setup.exe install/off,
    /// which version, how much has been downloaded, when checking last, and the last problem.</summary>
    public static string DescribeUpdates(UpdateState state, UpdateUnsupportedReason reason,
        UpdateOffer? offer, int downloadPercent, bool autoCheck, DateTime? lastCheckUtc, string? lastError)
    {
        // Unsupported returns early, so no version, progress or check time is reported. Any reason
        // value not matched below reads as "not installed by Setup.exe".
        if (state == UpdateState.Unsupported)
            return "off (" + reason switch
            {
                UpdateUnsupportedReason.ManagedByPolicy => "managed by IT policy",
                UpdateUnsupportedReason.InstallFolderReadOnly => "install folder is read-only",
                _ => "not installed by Setup.exe",
            } + ")";

        var version = offer?.Version ?? "?";
        // Any state not listed falls to the last arm, which uses the check time to tell "not
        // checked yet" from "up to date". The percentage is clamped, so 130 shows as 100 %.
        var head = state switch
        {
            UpdateState.Checking => "checking",
            UpdateState.Available => version + " available",
            UpdateState.Downloading => "downloading " + version + " (" + Math.Clamp(downloadPercent, 0, 100).ToString(CultureInfo.InvariantCulture) + " %)",
            UpdateState.Ready => version + " ready, applied on restart",
            _ => lastCheckUtc is null ? "not checked yet" : "up to date",
        };
        var parts = new List<string> { head, "automatic checks " + (autoCheck ? "on" : "off") };
        // ToUniversalTime treats an Unspecified kind as local time before converting it.
        if (lastCheckUtc is { } lastCheck)
            parts.Add("last check " + lastCheck.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC");
        if (!string.IsNullOrWhiteSpace(lastError))
            parts.Add("last problem: " + lastError.Trim());
        // With state Available, no offer, automatic checks on, and no check time or error, the
        // result is "? available · automatic checks on".
        return string.Join(" · ", parts);
    }
}
