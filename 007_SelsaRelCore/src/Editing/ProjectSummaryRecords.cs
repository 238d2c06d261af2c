using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Editing;

/// <summary>One source file: what it is, where it is, and how much of it there is to produce.</summary>
/// <param name="AvailablePageCount">How many pages its local copy actually has, which might be
/// fewer than <paramref name="PageCount"/>; may be null.</param>
public sealed record SourceSummary(
    int Id,
    string FileName,
    string Path,
    int PageCount,
    string Custodian,
    SourceAvailability Availability,
    int? AvailablePageCount)
{
    /// <summary>What's wrong with this file, in plain words — or null if it's complete and intact.</summary>
    public string? ProblemText => Availability switch
    {
        SourceAvailability.Unavailable => "Couldn't be opened: its pages can't be shown or produced",
        SourceAvailability.Incomplete => $"Has only {ProjectSummary.Number(AvailablePageCount ?? 0)} of its {ProjectSummary.Number(PageCount)} pages: the rest can't be shown or produced",
        _ => null,
    };
}

/// <summary>One numbering set: how it's generated and where its ID range stands, in plain words
/// rather than internal level or state names.</summary>
/// <param name="FirstId">The first ID of the assigned range.</param>
/// <param name="LastId">The last ID of the assigned range.</param>
/// <param name="Problem">The reason the range couldn't be worked out, if any.</param>
public sealed record NumberingSetSummary(
    string Name,
    NumberingLevel Level,
    bool IsPrimary,
    NumberingRangeState State,
    string? FirstId,
    string? LastId,
    string? Problem)
{
    /// <summary>The one place that produces this wording.</summary>
    public const string NoPagesText = "No pages to number";

    /// <summary>A single ID when the first and last IDs match; "first – last" otherwise; the
    /// no-pages text when there is nothing to number; or "Can't be worked out" with the
    /// reason, if any.</summary>
    public string RangeText => State switch
    {
        NumberingRangeState.Numbered => FirstId == LastId ? FirstId! : $"{FirstId} – {LastId}",
        NumberingRangeState.NoPages => NoPagesText,
        _ => "Can't be worked out" + (string.IsNullOrWhiteSpace(Problem)
            ? "" : $": {Problem!.Trim().TrimEnd('.')}"),
    };

    /// <summary>The level's own plain name, without <see cref="NumberingLevel"/>'s identifier
    /// spelling.</summary>
    public string LevelText => Level switch
    {
        NumberingLevel.Page => "page Bates",
        NumberingLevel.Document => "document",
        NumberingLevel.Family => "family",
        NumberingLevel.SourceName => "file name",
        _ => Level.ToString(),
    };
}
