/*
 * Defines the JSON-serialized shapes sent to and from a worker. A parent message carries a
 * configuration, a job request or a cancellation, each nullable, so a message holds whichever of
 * them is set. A job request names its kind and carries optional payloads for writing, page, OCR
 * and source work. A write job lists its sources and pages, and WrittenFileInfo reports the
 * written length, an optional SHA-256 and the counts from the stamp check.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelsaRel.Core.Export;

namespace SelsaRel.Workers.Protocol;

/// <summary>Parent → worker.</summary>
internal sealed class ParentMessage
{
    /// <summary>Protocol version + tessdata roots.</summary>
    public ConfigureMessage? Configure { get; init; }

    /// <summary>
    /// Job, Configure and Cancel are all nullable, and nothing in these types stops a message from
    /// setting more than one of them.
    /// </summary>
    public JobRequest? Job { get; init; }

    /// <summary>Stops the job with this id.</summary>
    public long? Cancel { get; init; }
}

internal sealed class ConfigureMessage
{
    public int ProtocolVersion { get; init; }

    /// <summary>Tesseract's base <c>tessdata</c> directory.</summary>
    public required string TessdataRoot { get; init; }

    /// <summary>An additional, user-chosen <c>tessdata</c> directory.</summary>
    public string? UserTessdataRoot { get; init; }
}

internal sealed class JobRequest
{
    /// <summary>
    /// This is the value that Cancel in ParentMessage names when a job is to be stopped.
    /// </summary>
    public long Id { get; init; }

    public JobKind Kind { get; init; }

    public WriteDocumentJob? Write { get; init; }
    public PageJob? Page { get; init; }
    public OcrJobSettings? Ocr { get; init; }
    public SourceRef? Source { get; init; }
}

/// <summary>
/// Password is nullable, so a source can be sent without one.
/// </summary>
internal sealed record SourceRef(int Id, string Path, string? Password);

internal sealed class WriteDocumentJob
{
    public required string OutputPath { get; init; }

    public required List<SourceRef> Sources { get; init; }
    public required List<PageRef> Pages { get; init; }
    public PdfMetadataPlan? Metadata { get; init; }

    public FileHashes Hashes { get; init; }

    /// <summary>
    /// Which pages the writer checks the stamps on.
    /// </summary>
    public StampCheck StampCheck { get; init; }
}

internal sealed class WrittenFileInfo
{
    public long Length { get; init; }

    /// <summary>A SHA-256 hash of the written bytes, when one was asked for.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Output indices of pages whose header/footer would not fit; null when no stamp check
    /// was requested.</summary>
    public List<int>? StampsNotFitting { get; init; }

    /// <summary>Pages that received a stamp, when a stamp check was requested.</summary>
    public int? StampedPages { get; init; }

    /// <summary>Pages the stamp check looked at.</summary>
    public int? CheckedPages { get; init; }
}
