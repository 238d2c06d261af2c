/*
 * One page's OCR outcome: recognized text, mean confidence, whether it came from a cache, and an
 * optional failure reason.
 */
namespace SelsaRel.Core.Export;

public sealed record OcrPageResult(
    string Text,
    int MeanConfidence,
    bool FromCache,
    string? Failure = null)
{
    /// <summary>Tesseract could not run on this page. <see cref="Text"/> is then empty and the
    /// failure is also recorded in the export's OCR QC sidecar.</summary>
    public bool Failed => Failure is not null;
}
