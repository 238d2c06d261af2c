/*
 * Turns one PDF page into the 8-bit grayscale buffer the engine reads. The page's point size,
 * swapped for odd quarter turns, sets the pixel size at the target resolution, and the page is
 * rendered in BGRA. A single pass then converts it to gray while tracking the darkest pixel, so
 * blank pages can skip recognition. The gray buffer comes from the engine passed in, and
 * RecognizeUncached uses it while still holding that engine.
 */
using SelsaRel.Core.Export;
using SelsaRel.Pdf;

namespace SelsaRel.Ocr;

/// <summary>
/// One page ready for recognition: 8-bit grayscale, top-left origin, at a given resolution.
/// </summary>
/// <remarks>
/// The pixel buffer comes from the Tesseract engine's pool
/// (<see cref="TesseractEngine.GetGrayBuffer"/>).
/// </remarks>
internal readonly record struct GrayPage(byte[] Pixels, int Width, int Height, int Dpi, bool IsBlank);

/// <summary>
/// Renders a PDF page straight to Tesseract's grayscale buffer at the OCR target
/// resolution.
/// </summary>
/// <remarks>
/// The bitmap comes out at (page size in points x Dpi / 72) pixels, clamped to
/// <see cref="MaxSide"/> per side. The resolution handed to Tesseract is derived from the
/// rendered width and the page's point size.
/// </remarks>
internal static class OcrRasterizer
{
    /// <summary>Longest side the renderer accepts, so oversized target resolutions clamp.</summary>
    internal const int MaxSide = 32_000;

    /// <summary>A page whose darkest pixel is at or above this level is treated as blank.</summary>
    internal const int InkThreshold = 250;

    /// <summary>
    /// Pages rendered narrower or shorter than this in pixels are treated as blank.
    /// </summary>
    private const int MinSide = 16;

    /// <summary>Quarter turns normalised into 0..3; negative values are accepted.</summary>
    public static int NormalizeQuarterTurns(int quarterTurns) => (quarterTurns % 4 + 4) % 4;

    /// <summary>Renders one page and converts it to gray.</summary>
    /// <param name="dpi">Target resolution in dots per inch.</param>
    /// <param name="request">Source identity, page and quarter-turn rotation.</param>
    /// <param name="catalog">Catalog it was opened through.</param>
    /// <param name="renderer">Shared renderer.</param>
    /// <param name="engine">Engine whose pooled buffer receives the pixels.</param>
    /// <param name="cancellationToken">Passed through to the render.</param>
    public static GrayPage Render(
        PdfSourceCatalog catalog,
        PageRenderer renderer,
        OcrPageRequest request,
        int dpi,
        TesseractEngine engine,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Quarter turns are normalized here as well, so a request that was never normalized still
        // renders correctly.
        int quarterTurns = NormalizeQuarterTurns(request.QuarterTurns);

        catalog.Open(request.SourceId, request.SourcePath);
        var size = catalog.GetPageSize(request.SourceId, request.SourcePageIndex);
        // A corrupt page size (zero, negative or not finite) is treated as a unit page.
        double widthPoints = size.Width > 0 && float.IsFinite(size.Width) ? size.Width : 1;
        double heightPoints = size.Height > 0 && float.IsFinite(size.Height) ? size.Height : 1;
        // Odd turns rotate the page a quarter turn, so the rendered width comes from the page
        // height.
        if (quarterTurns % 2 == 1)
        {
            (widthPoints, heightPoints) = (heightPoints, widthPoints);
        }

        // Pixels equal points times dpi over 72, so a 612 × 792 point page at 300 dpi becomes 2550
        // × 3300. Each side is clamped to 1..32000.
        int widthPixels = (int)Math.Clamp(Math.Round(widthPoints * dpi / 72), 1, MaxSide);
        int heightPixels = (int)Math.Clamp(Math.Round(heightPoints * dpi / 72), 1, MaxSide);

        using var rendered = renderer.Render(
            new RenderRequest(request.SourceId, request.SourcePageIndex, quarterTurns, widthPixels, heightPixels,
                RenderQuality.Sharp),
            keepPageLoaded: false,
            cancellationToken);

        // Sized for a tightly packed gray image, one byte per pixel with no row padding.
        byte[] gray = engine.GetGrayBuffer(rendered.Width * rendered.Height);
        int darkest = ToGray(rendered, gray);
        // Reports the resolution actually achieved. A 10000-point width at 600 dpi clamps to 32000
        // pixels, so 32000 × 72 / 10000 gives 230 dpi instead of 600.
        int achievedDpi = Math.Max(1, (int)Math.Round(rendered.Width * 72.0 / widthPoints));

        bool isBlank = darkest >= InkThreshold || rendered.Width < MinSide || rendered.Height < MinSide;
        return new GrayPage(gray, rendered.Width, rendered.Height, achievedDpi, isBlank);
    }

    /// <summary>Converts the page's BGRA pixels to 8-bit gray, reporting the darkest pixel.</summary>
    /// <remarks>
    /// Uses the 77/150/29 R/G/B weights.
    /// </remarks>
    /// <returns>Darkest gray level observed – the blank-page signal, merged into the
    /// conversion pass rather than a second scan of the buffer.</returns>
    internal static unsafe int ToGray(RenderedPage page, byte[] gray)
    {
        int width = page.Width;
        int height = page.Height;
        int stride = page.Stride;
        int darkest = 255;
        fixed (byte* src = page.Pixels)
        fixed (byte* dst = gray)
        {
            for (int y = 0; y < height; y++)
            {
                // The source row is found by stride, while the output row is packed by width. The
                // long arithmetic avoids int overflow: 32000 rows × 128000 bytes of stride exceeds
                // int range.
                byte* row = src + (long)y * stride;
                byte* outRow = dst + (long)y * width;
                for (int x = 0; x < width; x++)
                {
                    // Bytes are B, G, R, A, and alpha is ignored. The weights sum to 256 and 128
                    // rounds, so pure white 255,255,255 stays 255.
                    int luma = (row[2] * 77 + row[1] * 150 + row[0] * 29 + 128) >> 8;
                    outRow[x] = (byte)luma;
                    darkest = Math.Min(darkest, luma);
                    row += 4;
                }
            }
        }
        return darkest;
    }
}
