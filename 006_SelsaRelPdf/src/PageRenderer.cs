/*
 * Renders one PDF page with PDFium into a pooled buffer of 4 bytes per pixel. Render normalises
 * the rotation, picks flags by quality, takes a library lease, sizes the bitmap with FitPixels,
 * and wraps a native bitmap around the pinned rented array. On success the buffer belongs to the
 * returned RenderedPage, and its Dispose gives the buffer back to RenderBufferPool.
 */
using System.Runtime.InteropServices;
using SelsaRel.Pdf.Interop;
using static SelsaRel.Pdf.Interop.PdfiumNative;

namespace SelsaRel.Pdf;

/// <summary>Pixel buffer rented from a shared pool; Dispose returns it exactly once. Copy the bytes to keep them after disposal.</summary>
public sealed class RenderedPage : IDisposable
{
    /// <summary>
    /// 0 while live and 1 once disposed; the atomic swap returns the buffer only once, even if
    /// Dispose runs on several threads at once.
    /// </summary>
    private int _disposed;

    internal RenderedPage(byte[] pixels, int width, int height, int stride)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
        Stride = stride;
    }

    /// <summary>
    /// The array may be longer than Stride×Height, because the pool can hand out a larger array.
    /// </summary>
    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    internal bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) RenderBufferPool.Instance.Return(Pixels);
    }
}

/// <summary>
/// At the 64-megapixel cap a bitmap needs exactly 256 MiB, the pool's largest array size, so every
/// capped render fits a pooled size; at most three arrays are kept per size.
/// </summary>
internal static class RenderBufferPool
{
    /// <summary>Bounded native-render working set. Larger jobs allocate one detached buffer rather than enlarging the permanent pool.</summary>
    public static readonly System.Buffers.ArrayPool<byte> Instance = System.Buffers.ArrayPool<byte>.Create(1024 * 1024 * 256, 3);
}

/// <summary>Calls PDFium synchronously. Callers should use <see cref="RenderScheduler"/> so bookkeeping, I/O and native rendering stay on bounded worker threads.</summary>
public sealed class PageRenderer
{
    // Unmanaged bitmap limit, enforced for every public path. PDFium cap is 2^31 bytes;
    // side caps alone still allow enormous long/thin bitmaps.
    private const long MaxPixels = 64L * 1024 * 1024;
    private const int BitmapBgrx = 3;
    private const int LimitedImageCache = 0x200;

    private readonly PdfSourceCatalog _catalog;

    public PageRenderer(PdfSourceCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
    }

    /// <summary>
    /// Full quality asks the catalog to keep the page loaded; other qualities don't.
    /// </summary>
    public RenderedPage Render(RenderRequest request, CancellationToken cancellationToken = default) =>
        Render(request, request.Quality == RenderQuality.Full, cancellationToken);

    internal unsafe RenderedPage Render(RenderRequest request, bool keepPageLoaded, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // This maps any turn count to 0–3; for example, −1 gives ((−1 % 4) + 4) % 4 = 3.
        var turns = ((request.QuarterTurns % 4) + 4) % 4;
        // Annotations are drawn only at full quality; other qualities pass the limited image cache
        // flag instead.
        var flags = request.Quality == RenderQuality.Full ? FPDF_ANNOT : LimitedImageCache;

        using var lease = PdfiumLibrary.Enter();
        // Checked again because acquiring the lease may wait.
        cancellationToken.ThrowIfCancellationRequested();
        var source = _catalog.GetSource(request.SourceId);
        var (width, height) = FitPixels(PdfSourceCatalog.GetPageSizeLocked(source, request.PageIndex), turns, request.MaxWidth, request.MaxHeight);

        // Because width×height is capped at 64 Mi pixels, stride×height stays within 256 MiB and
        // can't overflow int.
        var stride = width * 4;
        var buffer = RenderBufferPool.Instance.Rent(stride * height);
        nint page = 0, bitmap = 0;
        var ownPage = false;
        try
        {
            // Rent may return a larger array; the native bitmap only uses Height×Stride bytes of it.
            fixed (byte* pixels = buffer)
            {
                // The catalog may return a page it keeps loaded; the page is closed below only
                // when ownPage says this call opened it.
                page = _catalog.GetPageLocked(source, request.PageIndex, keepPageLoaded, out ownPage);
                bitmap = FPDFBitmap_CreateEx(width, height, BitmapBgrx, pixels, stride);
                if (bitmap == 0) throw new InvalidOperationException($"PDFium could not create a {width}×{height} bitmap.");
                // The bitmap points into the pinned buffer, so it is destroyed before the fixed
                // block unpins it.
                try
                {
                    // The bitmap is filled white first so that areas the page doesn't paint don't
                    // keep leftover pool bytes.
                    FPDFBitmap_FillRect(bitmap, 0, 0, width, height, new CULong(0xFFFFFFFF));
                    FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, turns, flags);
                }
                finally { FPDFBitmap_Destroy(bitmap); }
            }
            return new RenderedPage(buffer, width, height, stride);
        }
        catch
        {
            // On failure the buffer goes back to the pool.
            RenderBufferPool.Instance.Return(buffer);
            throw;
        }
        finally { if (ownPage) FPDF_ClosePage(page); }
    }

    /// <summary>Fits every rotation in the same bounding box while clamping both axes independently and enforcing the 64 MP cap by aspect ratio.</summary>
    internal static (int Width, int Height) FitPixels(PageSize size, int quarterTurns, int maxWidth, int maxHeight)
    {
        // Zero, negative or non-finite page dimensions fall back to 1 point.
        double pageWidth = size.Width > 0 && float.IsFinite(size.Width) ? size.Width : 1;
        double pageHeight = size.Height > 0 && float.IsFinite(size.Height) ? size.Height : 1;
        // Odd quarter turns swap the axes, so rotated pages fit the same box.
        if ((quarterTurns & 1) == 1) (pageWidth, pageHeight) = (pageHeight, pageWidth);

        // Negative bounds supplied by an external caller cannot invert Math.Clamp below.
        maxWidth = Math.Max(1, maxWidth);
        maxHeight = Math.Max(1, maxHeight);
        // Example: a 612×792 page in a 1000×1000 box gives scale = min(1.634, 1.263) ≈ 1.263,
        // which yields 773×1000.
        var scale = Math.Min(maxWidth / pageWidth, maxHeight / pageHeight);
        // Above the cap, the scale shrinks by the square root of the excess, so both axes shrink
        // equally and the aspect ratio holds.
        if (pageWidth * scale * pageHeight * scale > MaxPixels) scale *= Math.Sqrt(MaxPixels / (pageWidth * scale * pageHeight * scale));
        var width = Math.Clamp((int)Math.Round(pageWidth * scale), 1, maxWidth);
        var height = Math.Clamp((int)Math.Round(pageHeight * scale), 1, maxHeight);

        // Rounding and the one-pixel floor can push a very thin page over the cap; correct it in integers.
        if ((long)width * height > MaxPixels)
        {
            // Only the longer side is cut, to the largest value that keeps the product within
            // MaxPixels.
            if (width >= height) width = (int)Math.Max(1, MaxPixels / height);
            else height = (int)Math.Max(1, MaxPixels / width);
        }
        return (width, height);
    }
}
