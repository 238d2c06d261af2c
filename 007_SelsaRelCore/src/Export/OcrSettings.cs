/*
 * Decides per page whether the existing text layer is kept or the page is rendered at Dpi and
 * recognized, and names each page sent to the OCR phase. CountTextLayerChars measures a page's
 * native text, and NeedsOcr compares that count with MinTextLayerChars. With the default of 20, a
 * layer of 19 counted characters is inspected and one of 20 is kept. OcrPageRequest carries the
 * row id, path, zero-based page index and quarter turns for one such page.
 */
namespace SelsaRel.Core.Export;

/// <summary>
/// The blocking, per-page OCR settings (ADR 0017): a text layer with at least
/// <see cref="MinTextLayerChars"/> counted characters is kept as-is; anything
/// thinner is OCR-inspected -- the rendered pixels go to tesseract, and the
/// engine's recognition replaces a thinner existing text layer or lands as an
/// invisible one over bitmap-only pages.
/// </summary>
public sealed class OcrSettings
{
    /// <summary>
    /// Tesseract language pack codes, comma-separated ("eng", "deu+eng", ...).
    /// Only packs present in the app's tessdata directory are usable.
    /// </summary>
    public string Languages { get; set; } = "eng";

    /// <summary>
    /// Has no initializer, so it starts at its type's default value.
    /// </summary>
    public TextSource Source { get; set; }

    /// <summary>
    /// Render DPI for the OCR raster of each page: tesseract's accuracy depends
    /// on it, and it is independent of the export DPI.
    /// </summary>
    public int Dpi { get; set; } = 300;

    /// <summary>
    /// The threshold: a page whose existing text layer has at least this many
    /// non-whitespace characters is kept as-is; thinner layers and bitmap-only
    /// pages are OCR-inspected.
    /// </summary>
    public int MinTextLayerChars { get; set; } = 20;

    /// <summary>
    /// Mean word confidence (0-100) under which an OCR'd page is flagged for
    /// review in the results; the invisible layer is embedded regardless.
    /// </summary>
    public int LowConfidenceThreshold { get; set; } = 60;

    /// <summary>True when a text layer of this many counted characters is too thin.</summary>
    public bool NeedsOcr(int textLayerChars) => textLayerChars < MinTextLayerChars;

    /// <summary>
    /// Non-whitespace characters in <paramref name="text"/> -- the counted size of
    /// a page's native text layer.
    /// </summary>
    public static int CountTextLayerChars(string? text)
    {
        var count = 0;
        // Null is counted as an empty string, so it yields 0, and NeedsOcr(0) is true whenever the
        // threshold is above zero.
        var value = text ?? "";
        for (var i = 0; i < value.Length; i++)
        {
            // Counting is per UTF-16 char, and spaces, tabs and line breaks are all skipped, so "
            // a b\n" counts 2.
            if (!char.IsWhiteSpace(value[i]))
            {
                count++;
            }
        }

        return count;
    }
}

/// <summary>
/// One page handed to the parallel OCR phase: which source page, and
/// which clockwise quarter turns the viewer has put on it (ADR 0015).
/// </summary>
/// <param name="SourceId">DataGrid row identity of the file.</param>
/// <param name="SourcePath">Absolute path of the file.</param>
/// <param name="SourcePageIndex">Zero-based page index within that file.</param>
/// <param name="QuarterTurns">Clockwise quarter turns this page carries.</param>
public sealed record OcrPageRequest(
    int SourceId,
    string SourcePath,
    int SourcePageIndex,
    int QuarterTurns);
