/*
 * Describes a finished export: output paths, counts, warnings, OCR failures traced back to their
 * source file and page, and stamp-check details, all set once through init.
 */
namespace SelsaRel.Core.Export;

public sealed record OcrFailure(
    int PageIndex,
    string PageId,
    string SourcePath,
    int SourcePageNumber,
    string Reason);

public sealed class ExportResult
{
    /// <summary>
    /// The only required member; list members default to empty, and the optional paths default to
    /// null.
    /// </summary>
    public required string VolumeFolder { get; init; }
    public string? CombinedPdfPath { get; init; }
    public string? PortfolioPath { get; init; }
    public IReadOnlyList<string> LoadFiles { get; init; } = [];
    public IReadOnlyList<string> LeftoverFiles { get; init; } = [];
    public IReadOnlyList<ValidationIssue> Warnings { get; init; } = [];
    public int DocumentCount { get; init; }
    public int PageCount { get; init; }
    public int FamilyCount { get; init; }
    public int ImageFileCount { get; init; }
    public int TextFileCount { get; init; }
    public int OcrPageCount { get; init; }
    public int OcrCachedPageCount { get; init; }
    public IReadOnlyList<OcrFailure> OcrFailures { get; init; } = [];
    public IReadOnlyList<string> LowConfidencePages { get; init; } = [];
    public IReadOnlyList<int> LowConfidencePageIndexes { get; init; } = [];
    public StampCheck StampCheck { get; init; }
    public IReadOnlyList<string> StampsNotFittingPages { get; init; } = [];
    public IReadOnlyList<int> StampsNotFittingPageIndexes { get; init; } = [];
    /// <summary>
    /// These two are nullable, unlike the other counts, so an absent stamp figure is
    /// distinguishable from zero.
    /// </summary>
    public int? StampedPageCount { get; init; }
    public int? StampCheckedPageCount { get; init; }
    public string? LogFile { get; init; }
    public TimeSpan Elapsed { get; init; }
}
