/*
 * Names one unit of background OCR work, a source page at one rotation, and what the background
 * walk has found out about it.
 */
namespace SelsaRel.App.Services;

/// <summary>
/// One page as OCR sees it: the source, the page within it and the quarter turns it is shown at.
/// Two tiles of the same source page at the same rotation share one key, and so one recognition.
/// </summary>
public readonly record struct OcrPageKey(int SourceId, int SourcePageIndex, int QuarterTurns);

/// <summary>What background OCR knows of one page.</summary>
public enum BackgroundPageState
{
    /// <summary>Not looked at yet.</summary>
    Unknown,

    /// <summary>The text layer has enough characters: no OCR.</summary>
    NoOcrNeeded,

    /// <summary>Needs OCR that hasn't run yet.</summary>
    NeedsOcr,

    /// <summary>Recognised: the words are in the OCR cache.</summary>
    Ready,

    /// <summary>Recognition failed; the walk doesn't try the page again.</summary>
    Failed,
}
