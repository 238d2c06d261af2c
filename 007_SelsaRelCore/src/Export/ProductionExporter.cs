/*
 * Front end of the export. It holds a PDF writer plus an optional text extractor, OCR and metadata
 * reader, checks a project through Validate, and runs an export on a thread-pool thread. Each
 * ExportAsync call builds its own ExportRun from these shared collaborators and the given
 * snapshot, progress, telemetry and token.
 */
using System.Security.Cryptography;

namespace SelsaRel.Core.Export;

using System.Buffers;





using System.Text.Json.Nodes;

using System.Threading.Tasks;

using SelsaRel.Core.Editing;

public sealed class ProductionExporter
{
    private readonly IPdfProductionWriter _pdfWriter;
    private readonly ITextExtractor? _textExtractor;
    private readonly IPageOcr? _ocr;
    private readonly ISourceMetadataReader? _metadataReader;

    public ProductionExporter(
        IPdfProductionWriter pdfWriter,
        ITextExtractor? textExtractor,
        IPageOcr? ocr = null,
        ISourceMetadataReader? metadataReader = null)
    {
        _metadataReader = metadataReader;
        // Only the PDF writer is required. The other three may be null, and Validate passes along
        // whether the extractor and metadata reader are present.
        _pdfWriter = pdfWriter ?? throw new ArgumentNullException(nameof(pdfWriter));
        _textExtractor = textExtractor;
        _ocr = ocr;
    }

    public ExportValidationResult Validate(ProjectSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // On a machine without Tesseract (ADR-0023) the OCR production item is not offered, so the
        // preflight / export summary must list only what the export will actually produce.
        return ExportValidator.Validate(
            snapshot,
            _textExtractor is not null,
            _ocr,
            _metadataReader is not null);
    }

    /// <summary>
    /// Same export with no telemetry.
    /// </summary>
    public Task<ExportResult> ExportAsync(
        ProjectSnapshot snapshot,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken) =>
        ExportAsync(snapshot, progress, telemetry: null, cancellationToken);

    public Task<ExportResult> ExportAsync(
        ProjectSnapshot snapshot,
        IProgress<ExportProgress>? progress,
        ExportTelemetry? telemetry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Passing the token to Task.Run means a token already cancelled before start cancels the
        // task without running Execute; once it is running, cancellation depends on Execute
        // observing the token.
        return Task.Run(
            () => new ExportRun(
                    _pdfWriter, _textExtractor, _ocr, _metadataReader, snapshot, progress, telemetry,
                    cancellationToken)
                .Execute(),
            cancellationToken);
    }
}
