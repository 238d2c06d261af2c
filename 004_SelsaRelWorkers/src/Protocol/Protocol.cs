/*
 * Holds the data shapes passed between the host and its helper processes. The page and job records
 * describe the work. WorkerMessage wraps the replies, carrying a HelloMessage or a JobResponse in
 * separate nullable properties. A JobResponse can hold text, a count, metadata, written-file
 * details, capabilities or a JobError, and each of these is nullable or defaults to zero.
 */
using System.Text.Json.Serialization;
using SelsaRel.Core.Export;
using SelsaRel.Pdf;

namespace SelsaRel.Workers.Protocol;

internal sealed record PageRef(int Source, int PageIndex, int QuarterTurns, IReadOnlyList<PageStamp>? Stamps);

internal sealed record PageJob(SourceRef Source, int PageIndex, int QuarterTurns);

internal sealed record OcrJobSettings(string Languages, int Dpi, string TessdataRoot, string UserTessdataRoot);

internal sealed class WorkerMessage
{
    public HelloMessage? Hello { get; init; }
    public JobResponse? Response { get; init; }
}

internal sealed class HelloMessage
{
    public int ProtocolVersion { get; init; }
    public int ProcessId { get; init; }
    public string? TesseractVersion { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers need no null check when no languages are given.
    /// </summary>
    public List<string> Languages { get; init; } = [];
    public string? OcrError { get; init; }
}

internal sealed class JobResponse
{
    public long Id { get; init; }
    public int ProcessId { get; init; }
    public JobError? Error { get; init; }
    public string? Text { get; init; }
    public int Number { get; init; }
    public string? OcrFailure { get; init; }
    public HelloMessage? Capabilities { get; init; }
    public SourceMetadata? Metadata { get; init; }
    public WrittenFileInfo? Written { get; init; }
}

internal sealed class JobError
{
    public ErrorCategory Category { get; init; }
    /// <summary>
    /// Type and Message are required, so any initializer creating a JobError must set both.
    /// </summary>
    public required string Type { get; init; }
    public required string Message { get; init; }
    public string? FilePath { get; init; }
    public PdfOpenError? PdfError { get; init; }
    public string? Detail { get; init; }
}
