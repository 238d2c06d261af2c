namespace SelsaRel.Core.Export;

/// <summary>The categories of <see cref="ExportIssue"/>; the values run from zero without gaps, one per <see cref="ExportIssueCounts"/> figure.</summary>
public enum ExportIssueKind
{
    Warning = 0,
    MetadataUnreadable,
    OcrFailed,
    LowDiskSpace,
    LowMemory,
    WorkerFailure,
}
