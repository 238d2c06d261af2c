namespace SelsaRel.Core.Numbering;

/// <summary>Whether a numbering set gave a range, had no pages to number, or failed.</summary>
public enum NumberingRangeState
{
    Numbered = 0,
    NoPages,
    Failed,
}
