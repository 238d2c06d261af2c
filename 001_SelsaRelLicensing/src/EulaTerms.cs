/*
 * Decides whether the user must accept the end-user terms again by comparing any stored acceptance
 * with the current version.
 */
using System;

namespace SelsaRel.Licensing;

public static class EulaTerms
{
    public static Uri Url { get; } = new Uri("https://selsarel.example/legal/eula/");
    public const string CurrentVersion = "2026-09-draft";

    public static bool IsAcceptanceNeeded(EulaAcceptance? accepted)
        => IsAcceptanceNeeded(accepted, CurrentVersion);

    /// <summary>
    /// The comparison is ordinal, so a version that differs only in case still requires acceptance.
    /// </summary>
    internal static bool IsAcceptanceNeeded(EulaAcceptance? accepted, string currentVersion)
        => accepted is null || !string.Equals(accepted.Version, currentVersion, StringComparison.Ordinal);
}
