/*
 * The undoable part of a page: its break, its rotation, its exclusion and flag, and its title.
 * Notes and review marks live on the record alone, outside undo.
 */
namespace SelsaRel.Core.Model;

/// <summary>A page's editable state, compared by value so an edit that changes nothing is
/// dropped.</summary>
public record struct PageState(BreakType Break, int QuarterTurns, bool Excluded, bool Flagged, string? Title)
{
    /// <summary>Any number of quarter turns as 0 to 3: -1 becomes 3, 5 becomes 1.</summary>
    public static int NormalizeQuarterTurns(int quarterTurns) => ((quarterTurns % 4) + 4) % 4;
}
