/*
 * Builds one catalog of open PDF sources, a renderer and a scheduler over it, and two bitmap
 * pipelines that share that scheduler but have separate byte budgets: one for the main viewer and
 * one for thumbnails. Page sizes and text-layer character counts are memoized in concurrent
 * dictionaries keyed by source id and page index, and are filled on background tasks. Starting a
 * new project swaps in fresh pipelines and dictionaries before disposing the old pipelines and
 * closing every source. A background task still holding an old dictionary therefore writes only
 * into the discarded one.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SelsaRel.Core.Export;
using SelsaRel.Pdf;

namespace SelsaRel.App.Services;

/// <summary>
/// Shell-scoped owner of the PDF substrate. It wires the renderer, scheduler,
/// and bounded image caches.
/// </summary>
public sealed class PdfService : IDisposable
{
    /// <summary>
    /// Budgets are counted with the four-bytes-per-pixel cost in CreatePipeline: at scale 1 a
    /// 150×200 thumbnail costs 120,000 bytes, so the thumbnail budget holds about 419 of them.
    /// </summary>
    public const long ViewerBudgetBytes = 160L * 1024 * 1024;
    public const long ThumbnailBudgetBytes = 48L * 1024 * 1024;
    /// <summary>
    /// The box is in device-independent units, and the backing pixel size is the box times the DPI
    /// scale.
    /// </summary>
    public const double ThumbnailBoxWidth = 150;
    public const double ThumbnailBoxHeight = 200;

    private readonly PdfiumTextExtractor _textExtractor;
    /// <summary>
    /// Not readonly, because ResetForNewProjectAsync replaces each dictionary with a new one
    /// instead of clearing it.
    /// </summary>
    private ConcurrentDictionary<(int Source, int Page), PageSize> _pageSizes = new();
    private ConcurrentDictionary<(int Source, int Page), int> _textLayerChars = new();

    /// <summary>Monitor-density backing store for thumbnails, in device pixels.</summary>
    public int ThumbnailPixelWidth { get; private set; } = (int)ThumbnailBoxWidth;
    public int ThumbnailPixelHeight { get; private set; } = (int)ThumbnailBoxHeight;

    public PdfService()
    {
        Catalog = new PdfSourceCatalog();
        Renderer = new PageRenderer(Catalog);
        Scheduler = new RenderScheduler(Renderer);
        Viewer = CreatePipeline(ViewerBudgetBytes);
        Thumbnails = CreatePipeline(ThumbnailBudgetBytes);
        _textExtractor = new PdfiumTextExtractor(Catalog);
    }

    public PdfSourceCatalog Catalog { get; }
    public PageRenderer Renderer { get; }
    public RenderScheduler Scheduler { get; }
    public PageImagePipeline<BitmapSource> Viewer { get; private set; }
    public PageImagePipeline<BitmapSource> Thumbnails { get; private set; }

    /// <summary>
    /// Resizes the thumbnail backing store to the monitor's DPI scale. Returns
    /// true when the pixel size actually changed; the caller then flushes the
    /// thumbnail cache so visible tiles re-request at the new resolution.
    /// </summary>
    public bool SetThumbnailDpiScale(double scale)
    {
        // Math.Round rounds halves to even: at scale 1.25 the width 187.5 becomes 188 and the
        // height becomes 250.
        int width = (int)Math.Round(ThumbnailBoxWidth * scale);
        int height = (int)Math.Round(ThumbnailBoxHeight * scale);
        // No range check is made, so a scale of 0 yields a 0×0 size and reports a change.
        if (width == ThumbnailPixelWidth && height == ThumbnailPixelHeight)
        {
            return false;
        }

        ThumbnailPixelWidth = width;
        ThumbnailPixelHeight = height;
        return true;
    }

    /// <summary>The render request a thumbnail of this page uses, at the current DPI.</summary>
    public RenderRequest ThumbnailRequest(Core.Model.PageRecord page) => new(
        page.SourceId,
        page.SourcePageIndex,
        page.QuarterTurns,
        ThumbnailPixelWidth,
        ThumbnailPixelHeight,
        RenderQuality.Thumbnail);

    public bool TryGetPageSize(int sourceId, int pageIndex, out PageSize size) =>
        _pageSizes.TryGetValue((sourceId, pageIndex), out size);

    public Task<PageSize> GetPageSizeAsync(int sourceId, int pageIndex)
    {
        // Captured once, so a lookup started before a project reset stores its result in the old
        // dictionary, never the new project's.
        var cache = _pageSizes;
        if (cache.TryGetValue((sourceId, pageIndex), out var cached))
        {
            return Task.FromResult(cached);
        }

        // Two calls for the same uncached page each start a task and query the catalog; the later
        // write overwrites the earlier.
        return Task.Run(() =>
        {
            var size = Catalog.GetPageSize(sourceId, pageIndex);
            cache[(sourceId, pageIndex)] = size;
            return size;
        });
    }

    /// <summary>
    /// Cached per-page text-layer character counts, keyed by page identity,
    /// so a reordered page can never show another page's count.
    /// </summary>
    public bool TryGetTextLayerChars(int sourceId, int pageIndex, out int characters) =>
        _textLayerChars.TryGetValue((sourceId, pageIndex), out characters);

    /// <summary>
    /// Returns whichever dictionary is current, so a reference taken before a reset keeps showing
    /// the old project's counts.
    /// </summary>
    public ConcurrentDictionary<(int Source, int Page), int> TextLayerCharCounts => _textLayerChars;

    public Task<int> CountTextLayerCharsAsync(
        int sourceId,
        string sourcePath,
        int pageIndex,
        CancellationToken cancellationToken)
    {
        var cache = _textLayerChars;
        if (cache.TryGetValue((sourceId, pageIndex), out var cached))
        {
            return Task.FromResult(cached);
        }

        return Task.Run(
            () =>
            {
                // Checked only before extraction starts: cancellation or a reset that happens
                // while the task waits skips the work, but a reset during extraction still lets
                // the count land in the discarded dictionary.
                cancellationToken.ThrowIfCancellationRequested();
                if (!ReferenceEquals(cache, _textLayerChars))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                var characters = OcrSettings.CountTextLayerChars(
                    _textExtractor.ExtractPageText(sourceId, sourcePath, pageIndex));
                cache[(sourceId, pageIndex)] = characters;
                return characters;
            },
            cancellationToken);
    }

    public async Task ResetForNewProjectAsync()
    {
        // New pipelines are published before the old ones are disposed, so anyone reading Viewer
        // or Thumbnails from here on gets a live pipeline.
        var oldViewer = Viewer;
        var oldThumbnails = Thumbnails;
        Viewer = CreatePipeline(ViewerBudgetBytes);
        Thumbnails = CreatePipeline(ThumbnailBudgetBytes);
        _pageSizes = new ConcurrentDictionary<(int Source, int Page), PageSize>();
        _textLayerChars = new ConcurrentDictionary<(int Source, int Page), int>();
        DisposeQuietly(oldViewer);
        DisposeQuietly(oldThumbnails);

        // Closing sources runs on the thread pool last, after every cache that could refer to them
        // has been replaced.
        await Task.Run(Catalog.CloseAll);
    }

    public void Dispose()
    {
        // Pipelines go first, then the scheduler they were built on, then the catalog beneath it.
        DisposeQuietly(Viewer);
        DisposeQuietly(Thumbnails);
        DisposeQuietly(Scheduler);
        DisposeQuietly(Catalog);
    }

    private PageImagePipeline<BitmapSource> CreatePipeline(long budgetBytes)
    {
        // The cost counts four bytes per pixel, matching the Bgr32 format ToBitmap produces.
        return new PageImagePipeline<BitmapSource>(
            Scheduler,
            converter: ToBitmap,
            sizeOf: static bitmap => (long)bitmap.PixelWidth * bitmap.PixelHeight * 4,
            budgetBytes);
    }

    private static BitmapSource ToBitmap(RenderedPage page)
    {
        // At 96 DPI, one bitmap pixel maps to one device-independent unit, and the renderer's
        // pixel buffer and stride are passed through unchanged.
        var bitmap = BitmapSource.Create(
            page.Width,
            page.Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgr32,
            null,
            page.Pixels,
            page.Stride);
        // Freezing makes the bitmap immutable so it can be read from threads other than the one
        // that created it.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Failures are logged as warnings instead of thrown, so one failing disposal does not stop the
    /// remaining ones in Dispose or in a reset.
    /// </summary>
    private static void DisposeQuietly(IDisposable disposable)
    {
        try
        {
            disposable.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Disposing {disposable.GetType().Name} failed", ex);
        }
    }
}
