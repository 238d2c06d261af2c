/*
 * Holds the wire protocol version and the job kinds and error categories exchanged with workers.
 * Both processes must agree on the version constant. JobKind lists the same six operations, in the
 * same order, as the public WorkerJobKind.
 */
namespace SelsaRel.Workers.Protocol;

/// <summary>
/// Wire protocol version spoken between the main process and its
/// worker processes. A mismatch fails at the Hello version check.
/// </summary>
internal static class ProtocolInfo
{
    /// <summary>
    /// Change this whenever a message shape changes, so that mismatched workers fail the Hello
    /// check instead of misreading messages.
    /// </summary>
    public const int Version = 6;
}

/// <summary>
/// One enum per engine operation kind a slot can run.
/// </summary>
internal enum JobKind
{
    /// <summary>
    /// Write the Document.
    /// </summary>
    WriteDocument,

    /// <summary>
    /// Extract text from the source PDF.
    /// </summary>
    ExtractText,

    /// <summary>
    /// Count the embedded text-layer characters.
    /// </summary>
    CountTextLayerChars,

    /// <summary>
    /// OCR rasters to text.
    /// </summary>
    Ocr,

    /// <summary>
    /// Probe the source PDF.
    /// </summary>
    Probe,

    /// <summary>
    /// Read the document metadata from the source PDF.
    /// </summary>
    ReadMetadata,
}

/// <summary>
/// The category of an error reported by a worker.
/// </summary>
internal enum ErrorCategory
{
    /// <summary>
    /// Other is the zero value, so an unset or unrecognized category reads as Other.
    /// </summary>
    Other,
    /// <summary>
    /// Canceled has its own category, so a cancellation can be told apart from a real failure.
    /// </summary>
    Canceled,
    PdfOpen,
    InvalidOperation,
    InvalidData,
    Argument,
    ArgumentOutOfRange,
    FileNotFound,
    DirectoryNotFound,
    IO,
    UnauthorizedAccess,
    ProductionCheck,
}
