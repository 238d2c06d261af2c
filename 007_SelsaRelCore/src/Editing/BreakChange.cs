/*
 * Turns a page's before and after break types into the short sentence shown to the user, and
 * returns an empty string when the type didn't change. Adding or removing a break names the type
 * that is present, and switching types names both with the right article.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Editing;

/// <summary>Wording for one page's break changes: a type change says how it changed; a flag-only change (RequireSection, NoAutoBreak) comes back empty.
/// One wording for what a Replace reports and what the Review panel's Changes tab lists, so the two never disagree.</summary>
public static class BreakChange
{
    /// <summary>The wording for a change, or "" when there's nothing to say (the caller falls back to "Break changed").</summary>
    public static string Describe(BreakType before, BreakType after)
    {
        if (before == after)
            // Flag-only change (RequireSection, NoAutoBreak): there's no break move to describe.
            return "";
        if (before == BreakType.None)
            return Name(after) + " added";
        if (after == BreakType.None)
            return Name(before) + " removed";
        // Attachment break → document break, or back: "Attachment break changed to a document break".
        return $"{Name(before)} changed to {Article(after)} {Name(after).ToLowerInvariant()}";
    }

    /// <summary>
    /// Any type other than Attachment or Document reads as plain "Break". A None-to-Document change
    /// gives "Document break added".
    /// </summary>
    private static string Name(BreakType type) => type switch
    {
        BreakType.Attachment => "Attachment break",
        BreakType.Document => "Document break",
        _ => "Break"
    };

    /// <summary>Attachment breaks pronounce with "an" — "changed to an attachment break", not "a attachment break".</summary>
    private static string Article(BreakType type) => type == BreakType.Attachment ? "an" : "a";
}
