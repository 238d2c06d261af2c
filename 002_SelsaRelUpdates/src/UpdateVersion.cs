/*
 * Reads the version strings the update code compares: a numeric part of two to four segments,
 * an optional prerelease label after '-', and build metadata after '+', which is ignored. Missing
 * segments count as zero, so "4.3.1" and "4.3.1.0" are the same version, and a prerelease sorts
 * before its release. An unreadable version is never at or before anything and has no major.
 */
namespace SelsaRel.Updates;

/// <summary>
/// Version arithmetic for the update flow: prerelease, major line, order and sameness of the
/// versions the feed, the staged package and the running copy name.
/// </summary>
internal static class UpdateVersion
{
    /// <summary>Whether <paramref name="version"/> carries a prerelease label, e.g. "4.3.0-beta.2".</summary>
    public static bool IsPrerelease(string? version) =>
        TryParse(version, out _, out var label) && label.Length > 0;

    /// <summary>The major version, when <paramref name="version"/> can be read.</summary>
    public static bool TryGetMajor(string? version, out int major)
    {
        var readable = TryParse(version, out var number, out _);
        major = readable ? number.Major : 0;
        return readable;
    }

    /// <summary>
    /// Whether <paramref name="version"/> is the same as or older than <paramref name="reference"/>;
    /// false when either can't be read or there is no reference yet.
    /// </summary>
    public static bool AtOrBefore(string? version, string? reference) =>
        Compare(version, reference) is <= 0;

    /// <summary>Whether both name the same version, e.g. "4.3.1" and "4.3.1.0".</summary>
    public static bool Same(string? first, string? second) => Compare(first, second) == 0;

    /// <summary>Negative, zero or positive as with <see cref="IComparable{T}"/>; null when either can't be read.</summary>
    private static int? Compare(string? first, string? second)
    {
        if (!TryParse(first, out var a, out var aLabel) || !TryParse(second, out var b, out var bLabel))
            return null;
        var order = a.CompareTo(b);
        if (order != 0) return order;
        // A release follows its own prereleases; two labels compare part by part.
        if (aLabel.Length == 0 || bLabel.Length == 0) return aLabel.Length == bLabel.Length ? 0 : aLabel.Length == 0 ? 1 : -1;
        var aParts = aLabel.Split('.');
        var bParts = bLabel.Split('.');
        for (var i = 0; i < Math.Min(aParts.Length, bParts.Length); i++)
        {
            var aNumeric = long.TryParse(aParts[i], out var aNumber);
            var bNumeric = long.TryParse(bParts[i], out var bNumber);
            order = aNumeric && bNumeric ? aNumber.CompareTo(bNumber)
                : aNumeric != bNumeric ? (aNumeric ? -1 : 1)
                : string.Compare(aParts[i], bParts[i], StringComparison.OrdinalIgnoreCase);
            if (order != 0) return order;
        }
        return aParts.Length.CompareTo(bParts.Length);
    }

    /// <summary>Splits "4.3.1-beta.2+abc" into 4.3.1.0 and "beta.2".</summary>
    private static bool TryParse(string? text, out Version number, out string label)
    {
        number = null!;
        label = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        var core = text.Trim();
        var plus = core.IndexOf('+');
        if (plus >= 0) core = core[..plus];
        var dash = core.IndexOf('-');
        if (dash >= 0)
        {
            label = core[(dash + 1)..];
            core = core[..dash];
        }
        if (!Version.TryParse(core, out var parsed) || (dash >= 0 && label.Length == 0)) return false;
        number = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
