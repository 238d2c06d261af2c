/*
 * Drives the page pane: Refresh is the single entry point that turns the view model's current
 * page, zoom mode and viewport into a RenderRequest, takes a ready image from the pipeline's cache
 * or starts LoadAsync, shows a thumbnail or status text meanwhile, and then prefetches
 * neighbouring pages. Image state (_image, _imagePage, _imageIsFinal, _imageRequest) and the load
 * state (_loading, _loadingRequest, _failedRequest) are shared by these methods and let Refresh
 * skip work that is already done or already failed. Layout is split from rendering: LayoutImage
 * resizes the shown bitmap at once, while a new render waits for the debounce timer. Wheel,
 * keyboard scroll and zoom commands move within the page or across pages and keep the view centred
 * across zoom changes. Initialize must be called once before any of this does anything.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelsaRel.App.Controls;
using SelsaRel.App.Services;
using SelsaRel.App.ViewModels;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Persistence;
using SelsaRel.Core.Unitization;
using SelsaRel.Pdf;

namespace SelsaRel.App.Views;

/// <summary>
/// Shows one page of the project, renders it, scrolls with the wheel and into neighbouring pages, and displays breaks.
/// </summary>
public partial class PageViewerControl : UserControl
{
    /// <summary>
    /// Matches the 12-unit margin of PageHost in the markup; Viewport subtracts it on every side.
    /// </summary>
    private const double PageMargin = 12;

    /// <summary>Largest allowed size of a rendered image, in pixels. Keeps memory use bounded.</summary>
    private const double MaxPixels = 40_000_000;

    /// <summary>How many pages ahead of the current one to warm up.</summary>
    private const int PrefetchAhead = 6;

    /// <summary>How many pages behind the current one to warm up.</summary>
    private const int PrefetchBehind = 2;

    /// <summary>
    /// One detent of a standard mouse wheel; smaller deltas from fine-grained wheels are
    /// accumulated until they add up to it.
    /// </summary>
    private const int WheelNotch = 120;

    /// <summary>
    /// Restarted on every viewport change, so a new render is only requested once resizing has
    /// paused for 100 ms.
    /// </summary>
    private readonly DispatcherTimer _resizeDebounce;
    /// <summary>
    /// Delays the "Rendering…" text so fast renders never flash it.
    /// </summary>
    private readonly DispatcherTimer _renderingHint;

    private MainViewModel? _viewModel;
    private CancellationTokenSource? _loading;
    /// <summary>
    /// _loadingRequest is the request of the load in flight; _failedRequest keeps the last request
    /// that threw, so Refresh does not retry it in a loop until the request itself changes.
    /// </summary>
    private RenderRequest? _loadingRequest, _failedRequest;

    /// <summary>
    /// Page the shown image or status belongs to; -1 means none, which forces the next Refresh to
    /// treat its page as new.
    /// </summary>
    private int _imagePage = -1;
    private BitmapSource? _image;
    /// <summary>
    /// False for a stretched thumbnail placeholder, true for a render that matches a request.
    /// </summary>
    private bool _imageIsFinal;
    private RenderRequest? _imageRequest;
    private Size? _imageDesiredSize;

    /// <summary>
    /// Remainders of wheel deltas below one notch, kept between events.
    /// </summary>
    private double _pageWheelDelta, _zoomWheelDelta;
    private bool _scrollToBottomOnArrival;
    /// <summary>
    /// Centre of the view as a fraction of the scroll extent, set before a zoom and applied once
    /// the extent changes.
    /// </summary>
    private Point? _keepCenter;

    public PageViewerControl()
    {
        InitializeComponent();

        // Background priority lets layout and input run before the re-render.
        _resizeDebounce = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        _resizeDebounce.Tick += (_, _) => { _resizeDebounce.Stop(); Refresh(false); };

        _renderingHint = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        _renderingHint.Tick += (_, _) =>
        {
            _renderingHint.Stop();

            if (_image is null)
            {
                ShowStatus("Rendering…");
            }
        };

        PageArea.SizeChanged += (_, _) => OnViewportChanged();
        PageArea.PreviewMouseWheel += OnPreviewMouseWheel;
        Scroller.ScrollChanged += OnScrollChanged;
        Loaded += (_, _) => OnViewportChanged();
    }

    /// <summary>
    /// Connects the control to the application's view model.
    /// </summary>
    /// <exception cref="InvalidOperationException">The control is already connected.</exception>
    public void Initialize(MainViewModel viewModel)
    {
        if (_viewModel is not null)
        {
            throw new InvalidOperationException("The viewer is already initialized.");
        }

        _viewModel = viewModel;
        DataContext = viewModel;
        // The page box, name box and their callbacks are wired to the view model, so the control
        // itself holds no page or name state.
        PageBox.Commit = viewModel.GoToPageNumber;

        NameBox.Model = viewModel.NameBox;
        NameBox.Commit = viewModel.CommitDocumentName;
        NameBox.Cancel = viewModel.CancelDocumentName;
        viewModel.NameBox.PropertyChanged += OnNameBoxPropertyChanged;
        Dialogs.DialogHost.AnnounceWhenShown(viewModel.NameBox, "Problem", NameProblemText);

        // The header is refitted after the text that might overflow changes, not only on resize.
        viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.UnitizeInViewerHeader)) { FitHeaderSoon(); } };
        viewModel.Page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CurrentPageViewModel.PageCountText)) { FitHeaderSoon(); } };

        // A page change resets scrolling and cancels the old load; content changes re-render the
        // same page without moving the scroll position.
        viewModel.CurrentPageChanged += (_, _) => Refresh(true);
        viewModel.PageContentChanged += (_, _) => Refresh(false);
        viewModel.ProjectReplaced += (_, _) =>
        {
            // The old load and image belong to the replaced project, so both are dropped and the
            // next Refresh counts as a new page.
            CancelLoad();
            ClearImage();
            _imagePage = -1;
        };
        viewModel.ViewCommandRequested += OnViewCommand;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Sets the scroll bars for the zoom mode the view model starts with.
        ApplyScrollMode();
    }

    private void OnNameBoxPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Focusing needs the fields materialized; the box is shown after its panel, so the field may not be there yet.
        if (e.PropertyName != nameof(DocumentNameBoxViewModel.IsOpen) || _viewModel?.NameBox.IsOpen != true)
        {
            return;
        }

        // Open returns false when the field cannot take focus yet; the retry runs at Input
        // priority, after the panel has been laid out.
        if (NameBox.Open())
        {
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // The box may have been closed or focused in the meantime, so both are checked again
            // before retrying.
            if (_viewModel?.NameBox.IsOpen == true && !NameBox.IsKeyboardFocused)
            {
                NameBox.Open();
            }
        });
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Rendered pixels are physical pixels, so a DPI change alters both layout and the request
        // size.
        OnViewportChanged();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.ZoomMode) or nameof(MainViewModel.CustomZoom))
        {
            // Scroll bars are set first so the viewport and request are computed for the new mode.
            ApplyScrollMode();
            LayoutImage();
            Refresh(false);
        }
    }

    private void OnViewportChanged()
    {
        // The current image is stretched to the new size at once; the sharp re-render follows
        // after the debounce.
        LayoutImage();
        _resizeDebounce.Stop();
        _resizeDebounce.Start();
    }

    private void Refresh(bool pageChanged)
    {
        if (_viewModel is not { } viewModel)
        {
            return;
        }

        int page = viewModel.CurrentPage;

        if (page < 0)
        {
            CancelLoad();
            ClearImage();
            _imagePage = -1;
            ShowStatus("No pages yet.\nImport PDFs to start.");
            return;
        }

        // A repeated Refresh for the same page keeps the scroll position and any matching load;
        // only a real page change resets both.
        bool newPage = pageChanged || page != _imagePage;

        if (newPage)
        {
            CancelLoad();
            ScrollForArrival();
        }

        PageRecord record = viewModel.Session.Pages[page];

        // Missing sources and pages past the end of a shorter source are explained instead of
        // rendered; _imagePage is set so the next Refresh of this page is not treated as new.
        if (viewModel.Context.IsPageUnavailable(record))
        {
            CancelLoad();
            ClearImage();
            _imagePage = page;

            string name = viewModel.Context.SourceName(record.SourceId);
            ShowStatus(viewModel.Context.IsSourceUnavailable(record.SourceId)
                ? "The source file of this page is not available:\n" + name
                : "This page is past the end of " + name + ", which has fewer pages than the project expects.");
            return;
        }

        // In Custom mode the request depends on the page size in points, so an unmeasured page is
        // measured first and Refresh runs again afterwards.
        if (viewModel.ZoomMode == ZoomMode.Custom
            && !viewModel.Pdf.TryGetPageSize(record.SourceId, record.SourcePageIndex, out _))
        {
            // The page size is needed to size the request, so wait for it rather than render at a wrong zoom.
            if (newPage)
            {
                ShowPlaceholder(page, record, null);
            }

            RefreshWhenSizeKnownAsync(record, page);
            return;
        }

        // A request can fail to build when the viewport is below 16 units or the computed size
        // rounds below one pixel.
        if (!TryBuildRequest(record, out RenderRequest request, out Size? desiredSize))
        {
            if (newPage)
            {
                ShowPlaceholder(page, record, null);
            }

            return;
        }

        // Nothing is started when the same request is already shown as a final image, already
        // loading, or already failed; a page change always passes.
        if (!newPage
            && ((_imageIsFinal && _imageRequest == request)
                || (_loading is not null && _loadingRequest == request)
                || _failedRequest == request))
        {
            return;
        }

        CancelLoad();

        var pipeline = viewModel.Pdf.Viewer;

        // A cached image is shown at once, which avoids the placeholder and the async round trip.
        if (pipeline.TryGet(request, out BitmapSource? ready) && ready is not null)
        {
            SetImage(ready, page, true, request, desiredSize);
            viewModel.ReportRender(null);
        }
        else
        {
            if (newPage)
            {
                ShowPlaceholder(page, record, desiredSize);
            }

            // The source is kept in _loading so CancelLoad and the next Refresh can stop this
            // load.
            var cancellation = _loading = new CancellationTokenSource();
            _loadingRequest = request;
            _ = LoadAsync(pipeline, request, desiredSize, page, cancellation.Token);
        }

        // Prefetch runs on every path that reaches a request, including cache hits.
        Prefetch(page);
    }

    private async Task LoadAsync(PageImagePipeline<BitmapSource> pipeline, RenderRequest request, Size? desiredSize, int page, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            BitmapSource image = await pipeline.GetAsync(request, RenderPriority.High, cancellationToken).ConfigureAwait(true);

            // The page may have changed while rendering; a stale image is dropped without touching
            // the load state of the newer request.
            if (cancellationToken.IsCancellationRequested || _viewModel is null || _viewModel.CurrentPage != page)
            {
                return;
            }

            _loading = null;
            _loadingRequest = null;

            SetImage(image, page, true, request, desiredSize);
            _viewModel.ReportRender(stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // A different page or zoom arrived; its own load takes over.
        }
        catch (Exception exception)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The log uses one-based page numbers, while page is a zero-based index.
            AppLog.Warn($"Rendering page {page + 1} failed", exception);

            if (_viewModel?.CurrentPage != page)
            {
                return;
            }

            _loading = null;
            _loadingRequest = null;
            // Remembering the failed request stops Refresh from starting the same render again on
            // the next content change.
            _failedRequest = request;

            ClearImage();
            ShowStatus("This page could not be rendered.\n" + exception.Message);
        }
    }

    private async Task RefreshWhenSizeKnownAsync(PageRecord record, int page)
    {
        if (_viewModel is not { } viewModel)
        {
            return;
        }

        try
        {
            // Only the measurement matters here; it fills the cache that TryGetPageSize reads in
            // Refresh.
            await viewModel.Pdf.GetPageSizeAsync(record.SourceId, record.SourcePageIndex).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            AppLog.Warn($"Reading the size of page {page + 1} failed", exception);

            if (viewModel.CurrentPage == page)
            {
                ShowStatus("This page could not be measured.\n" + exception.Message);
            }

            return;
        }

        // Refresh runs again only if the user is still on this page and still in Custom zoom.
        if (viewModel.CurrentPage == page && viewModel.ZoomMode == ZoomMode.Custom)
        {
            Refresh(false);
        }
    }

    /// <summary>
    /// Returns false when no sensible request exists; desiredSize is set only in Custom mode, where
    /// it is the DIP size the page should be shown at.
    /// </summary>
    private bool TryBuildRequest(PageRecord record, out RenderRequest request, out Size? desiredSize)
    {
        request = default;
        desiredSize = null;

        if (_viewModel is null || Viewport() is not { } viewport)
        {
            return false;
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        double pixelWidth, pixelHeight;

        switch (_viewModel.ZoomMode)
        {
            case ZoomMode.FitWidth:
            {
                // FitWidth renders the full viewport width in physical pixels; the height is
                // capped at four times the width and at MaxPixels in total. Example: width 800 at
                // scale 1.5 gives 1200, and the height is min(4800, 40,000,000 / 1200 ≈ 33,333) =
                // 4800.
                pixelWidth = Math.Floor(viewport.Width * dpi.DpiScaleX);
                pixelHeight = Math.Floor(Math.Min(pixelWidth * 4, MaxPixels / Math.Max(1, pixelWidth)));
                break;
            }
            case ZoomMode.Custom:
            {
                if (!_viewModel.Pdf.TryGetPageSize(record.SourceId, record.SourcePageIndex, out PageSize pageSize) || pageSize.Width <= 0 || pageSize.Height <= 0)
                {
                    return false;
                }

                // An odd number of quarter turns swaps width and height.
                bool rotated = record.QuarterTurns % 2 == 1;
                // Converts points to DIPs at 96 per inch, times the zoom factor.
                double scale = _viewModel.CustomZoom * 96.0 / PageExtent.PointsPerInch;
                var size = new Size((rotated ? pageSize.Height : pageSize.Width) * scale, (rotated ? pageSize.Width : pageSize.Height) * scale);
                desiredSize = size;

                pixelWidth = size.Width * dpi.DpiScaleX;
                pixelHeight = size.Height * dpi.DpiScaleY;

                // If the area exceeds MaxPixels both sides are scaled by the same root, keeping
                // the aspect ratio. Example: 16,000 × 10,000 = 160,000,000 pixels gives adjust =
                // sqrt(0.25) = 0.5, so the request is 8,000 × 5,000.
                double adjust = Math.Sqrt(MaxPixels / (pixelWidth * pixelHeight));

                if (adjust < 1)
                {
                    pixelWidth *= adjust;
                    pixelHeight *= adjust;
                }

                pixelWidth = Math.Ceiling(pixelWidth);
                pixelHeight = Math.Ceiling(pixelHeight);
                break;
            }
            default:
            {
                // FitPage and any other mode render to the viewport box in physical pixels.
                pixelWidth = Math.Floor(viewport.Width * dpi.DpiScaleX);
                pixelHeight = Math.Floor(viewport.Height * dpi.DpiScaleY);
                break;
            }
        }

        if (pixelWidth < 1 || pixelHeight < 1)
        {
            return false;
        }

        // Equal inputs give equal requests, which the == comparisons in Refresh and the duplicate
        // check in Prefetch rely on.
        request = new RenderRequest(record.SourceId, record.SourcePageIndex, record.QuarterTurns, (int)pixelWidth, (int)pixelHeight, RenderQuality.Full);
        return true;
    }

    private void Prefetch(int page)
    {
        MainViewModel viewModel = _viewModel!;
        ProjectSession session = viewModel.Session;
        UnitizationIndex index = session.Index;

        // Pages in the direction of travel get the larger window, so moving backwards prefetches
        // six pages back and two forward.
        int direction = viewModel.Controller.TravelDirection < 0 ? -1 : 1;

        var relevant = new List<int>(PrefetchAhead + PrefetchBehind + 3);

        for (int step = 1; step <= PrefetchAhead; step++)
        {
            relevant.Add(page + direction * step);
        }

        for (int step = 1; step <= PrefetchBehind; step++)
        {
            relevant.Add(page - direction * step);
        }

        // The first pages of the next, current and previous documents are also warmed, as jumps
        // between documents land there.
        int next = index.FindNextDocument(page);

        if (next >= 0)
        {
            relevant.Add(index.Documents[next].FirstPage);
        }

        int current = index.FindDocumentAtOrBefore(page);

        if (current >= 0)
        {
            relevant.Add(index.Documents[current].FirstPage);

            if (current > 0)
            {
                relevant.Add(index.Documents[current - 1].FirstPage);
            }
        }

        var requests = new List<RenderRequest>(relevant.Count);

        foreach (int target in relevant)
        {
            // Neighbours past either end of the project and the current page itself are skipped.
            if (target < 0 || target >= session.PageCount || target == page)
            {
                continue;
            }

            PageRecord record = session.Pages[target];

            if (viewModel.Context.IsPageUnavailable(record))
            {
                continue;
            }

            if (TryBuildRequest(record, out RenderRequest request, out _))
            {
                // Different targets can yield the same request, for example the current document's
                // first page being one of the neighbours, so duplicates are removed.
                if (!requests.Contains(request))
                {
                    requests.Add(request);
                }
            }
            else if (viewModel.ZoomMode == ZoomMode.Custom)
            {
                // In Custom mode an unmeasured page has no request yet; measuring it now lets the
                // next prefetch include it.
                WarmPageSizeAsync(record);
            }
        }

        viewModel.Pdf.Viewer.Prefetch(requests);
    }

    private async Task WarmPageSizeAsync(PageRecord record)
    {
        try
        {
            if (_viewModel is { } viewModel)
            {
                await viewModel.Pdf.GetPageSizeAsync(record.SourceId, record.SourcePageIndex).ConfigureAwait(true);
            }
        }
        catch (Exception)
        {
            // Warming up is optional; the page is measured again when it is shown.
        }
    }

    private void ShowPlaceholder(int page, PageRecord record, Size? desiredSize)
    {
        PdfService pdf = _viewModel!.Pdf;

        // A cached thumbnail is stretched over the page as a non-final image; passing desiredSize
        // lets Custom mode show it at the page's final size.
        if (pdf.Thumbnails.TryGet(pdf.ThumbnailRequest(record), out BitmapSource? thumbnail) && thumbnail is not null)
        {
            SetImage(thumbnail, page, false, null, desiredSize);
            return;
        }

        ClearImage();
        // With no thumbnail the pane stays empty and the hint timer shows the rendering text if
        // nothing arrives in time.
        _imagePage = page;
        _renderingHint.Start();
    }

    private void SetImage(BitmapSource image, int page, bool isFinal, RenderRequest? request, Size? desiredSize)
    {
        // A shown image makes the delayed rendering text unnecessary.
        _renderingHint.Stop();

        _image = image;
        _imagePage = page;
        _imageIsFinal = isFinal;
        // Only final images keep their request, so Refresh's shortcut never treats a thumbnail as
        // done.
        _imageRequest = isFinal ? request : null;
        _imageDesiredSize = desiredSize;

        PageImage.Source = image;
        PageHost.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Collapsed;

        LayoutImage();
    }

    private void ClearImage()
    {
        _renderingHint.Stop();

        _image = null;
        _imageIsFinal = false;
        _imageRequest = null;
        _imageDesiredSize = null;

        PageImage.Source = null;
        PageHost.Visibility = Visibility.Collapsed;
        // The status text is hidden too; callers that want a message call ShowStatus after
        // clearing.
        StatusText.Visibility = Visibility.Collapsed;
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }

    private void CancelLoad()
    {
        // Cancelling only signals the token; LoadAsync notices it and leaves the shown image and
        // state alone.
        _loading?.Cancel();
        _loading = null;
        _loadingRequest = null;
    }

    private void LayoutImage()
    {
        if (_image is null || _viewModel is null)
        {
            return;
        }

        // Sets explicit Width and Height on an image that stretches with Fill, so the bitmap is
        // scaled to exactly this size.
        Size size = DisplaySize(_image);

        PageImage.Width = size.Width;
        PageImage.Height = size.Height;
    }

    /// <summary>
    /// Gets the size the image is shown at, in device independent pixels. The pixels of a rendered image are physical pixels, so they are
    /// converted using the current display scaling.
    /// </summary>
    private Size DisplaySize(BitmapSource image)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Example: a 1200 × 900 bitmap at a display scale of 1.5 is 800 × 600 units.
        var intrinsic = new Size(image.PixelWidth / dpi.DpiScaleX, image.PixelHeight / dpi.DpiScaleY);

        // In Custom mode the viewer knows the exact size the page should have on the monitor. The rendered picture can lag a little
        // behind it right after a zoom, so while it is a draft the shown size must not chase it.
        if (_viewModel!.ZoomMode == ZoomMode.Custom && _imageDesiredSize is { } custom)
        {
            return custom;
        }

        if (Viewport() is not { } viewport)
        {
            return intrinsic;
        }

        // Pixel sizes are clamped to one to avoid dividing by zero.
        double pixelWidth = Math.Max(1, image.PixelWidth), pixelHeight = Math.Max(1, image.PixelHeight);
        Size fitted;

        if (_viewModel.ZoomMode == ZoomMode.FitWidth)
        {
            fitted = new Size(viewport.Width, viewport.Width * pixelHeight / pixelWidth);
        }
        else
        {
            // FitPage scales by the tighter of the two ratios so the whole page fits. Example:
            // viewport 800 × 600 and bitmap 1200 × 900 give min(0.667, 0.667), so 800 × 600.
            double fit = Math.Min(viewport.Width / pixelWidth, viewport.Height / pixelHeight);
            fitted = new Size(pixelWidth * fit, pixelHeight * fit);
        }

        // A final image within 1.5 units of the fitted size is shown at its own pixel size, one
        // bitmap pixel per device pixel, which avoids resampling blur; placeholders and mismatched
        // renders are stretched to fit.
        bool settled = Math.Abs(fitted.Width - intrinsic.Width) < 1.5 && Math.Abs(fitted.Height - intrinsic.Height) < 1.5;

        return _imageIsFinal && settled ? intrinsic : fitted;
    }

    /// <summary>
    /// Gets the size the pages are fitted into, in device independent pixels.
    /// </summary>
    private Size? Viewport()
    {
        double width = PageArea.ActualWidth - PageMargin * 2;
        double height = PageArea.ActualHeight - PageMargin * 2;

        if (_viewModel?.ZoomMode == ZoomMode.FitWidth)
        {
            // In FitWidth the vertical scroll bar can appear, so its width is kept free to stop
            // the page from reflowing when it does.
            width -= SystemParameters.VerticalScrollBarWidth;
        }

        // Sizes under 16 units count as no viewport, which blocks requests and fitting while the
        // pane is collapsed or starting up.
        return width >= 16 && height >= 16 ? new Size(width, height) : null;
    }

    private void ApplyScrollMode()
    {
        switch (_viewModel?.ZoomMode ?? ZoomMode.FitPage)
        {
            case ZoomMode.FitWidth:
            {
                Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                break;
            }
            case ZoomMode.Custom:
            {
                Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                break;
            }
            default:
            {
                // FitPage shows the whole page, so nothing scrolls; the wheel turns pages instead.
                Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                break;
            }
        }
    }

    private void ScrollForArrival()
    {
        // The flag is consumed on every arrival, so only the arrival right after it was set lands
        // at the bottom.
        bool bottom = _scrollToBottomOnArrival;
        _scrollToBottomOnArrival = false;

        // FitPage has nothing to scroll, so only the other modes reset the offset.
        if (_viewModel?.ZoomMode is not (null or ZoomMode.FitPage))
        {
            if (bottom)
            {
                Scroller.ScrollToBottom();
            }
            else
            {
                Scroller.ScrollToTop();
            }
        }
    }

    private void OnViewCommand(object? sender, CommandId command)
    {
        switch (command)
        {
            case CommandId.ZoomIn: ZoomBy(MainViewModel.ZoomStep); break;
            case CommandId.ZoomOut: ZoomBy(1 / MainViewModel.ZoomStep); break;
            case CommandId.ScrollDown: ScrollPage(1); break;
            case CommandId.ScrollUp: ScrollPage(-1); break;
        }
    }

    /// <summary>
    /// Scrolls within the page, and into the neighbouring page once an end is reached.
    /// </summary>
    private void ScrollPage(int direction)
    {
        if (_viewModel is not { } viewModel || !viewModel.HasPages)
        {
            return;
        }

        // Scrolls 85% of the visible height so a strip of context stays in view, but at least 24
        // units.
        double distance = Math.Max(24, Scroller.ViewportHeight * 0.85);
        double offset = Scroller.VerticalOffset, maximum = Scroller.ScrollableHeight;

        if (direction > 0)
        {
            // The 0.5 tolerances treat fractional offsets near either end as being at the end.
            if (offset < maximum - 0.5)
            {
                Scroller.ScrollToVerticalOffset(Math.Min(maximum, offset + distance));
            }
            else
            {
                viewModel.Execute(CommandId.NextPage);
            }
        }
        else
        {
            if (offset > 0.5)
            {
                Scroller.ScrollToVerticalOffset(Math.Max(0, offset - distance));
            }
            else if (viewModel.CurrentPage > 0)
            {
                // The flag is only read if the page change reaches ScrollForArrival before Execute
                // returns; it is cleared afterwards so a later arrival goes to the top.
                _scrollToBottomOnArrival = true;
                viewModel.Execute(CommandId.PreviousPage);
                _scrollToBottomOnArrival = false;
            }
        }
    }

    private async void ZoomBy(double factor)
    {
        try
        {
            if (_viewModel is not { } viewModel || !viewModel.HasPages)
            {
                return;
            }

            // Outside Custom mode the zoom starts from the scale the page is shown at now, so the
            // first zoom step continues smoothly from the fitted view.
            double scale = viewModel.ZoomMode == ZoomMode.Custom ? viewModel.CustomZoom : await EffectiveScaleAsync().ConfigureAwait(true);

            if (Scroller.ExtentWidth > 0 && Scroller.ExtentHeight > 0)
            {
                // The centre is stored as a fraction of the extent. Example: offset 100, viewport
                // 400, extent 1000 gives 0.3; OnScrollChanged later puts 0.3 of the new extent at
                // the centre.
                _keepCenter = new Point(
                    (Scroller.HorizontalOffset + Scroller.ViewportWidth / 2) / Scroller.ExtentWidth,
                    (Scroller.VerticalOffset + Scroller.ViewportHeight / 2) / Scroller.ExtentHeight);
            }

            viewModel.SetCustomZoom(scale * factor);
        }
        catch (Exception exception)
        {
            AppLog.Warn("Zooming failed", exception);
        }
    }

    /// <summary>
    /// Gets the zoom factor the current page is currently shown at.
    /// </summary>
    private async Task<double> EffectiveScaleAsync()
    {
        // Returns 1 when no image is shown or its width is not set yet.
        MainViewModel viewModel = _viewModel!;
        int page = viewModel.CurrentPage;
        double shownWidth = PageImage.Width;

        if (page < 0 || _image is null || double.IsNaN(shownWidth))
        {
            return 1;
        }

        PageRecord record = viewModel.Session.Pages[page];

        try
        {
            PageSize pageSize = await viewModel.Pdf.GetPageSizeAsync(record.SourceId, record.SourcePageIndex).ConfigureAwait(true);
            double width = record.QuarterTurns % 2 == 1 ? pageSize.Height : pageSize.Width;

            // Divides the shown width by the page width at 100% zoom in units. Example: a page 800
            // units wide at 100% shown 1200 wide gives 1.5.
            return width > 0 ? shownWidth / (width * 96.0 / PageExtent.PointsPerInch) : 1;
        }
        catch (Exception exception)
        {
            AppLog.Warn("Reading the page size failed", exception);
            return 1;
        }
    }

    private void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (_viewModel is not { } viewModel || !viewModel.HasPages)
        {
            return;
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Control plus wheel zooms one step of 1.25 per full notch, whatever the zoom mode.
            // Example: a delta of 360 gives three zoom-ins, and a delta of 60 is kept until
            // another 60 arrives.
            e.Handled = true;
            _zoomWheelDelta += e.Delta;

            while (_zoomWheelDelta >= WheelNotch) { _zoomWheelDelta -= WheelNotch; ZoomBy(MainViewModel.ZoomStep); }
            while (_zoomWheelDelta <= -WheelNotch) { _zoomWheelDelta += WheelNotch; ZoomBy(1 / MainViewModel.ZoomStep); }

            return;
        }

        // Outside FitPage the ScrollViewer handles the wheel itself.
        if (viewModel.ZoomMode != ZoomMode.FitPage)
        {
            return;
        }

        e.Handled = true;
        _pageWheelDelta += e.Delta;

        // In FitPage each notch turns one page: wheel up goes back, wheel down goes forward.
        while (_pageWheelDelta >= WheelNotch) { _pageWheelDelta -= WheelNotch; viewModel.Execute(CommandId.PreviousPage); }
        while (_pageWheelDelta <= -WheelNotch) { _pageWheelDelta += WheelNotch; viewModel.Execute(CommandId.NextPage); }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Acts only once the zoom has changed the extent, so ordinary scrolling does not consume
        // the stored centre.
        if (_keepCenter is not { } center || (e.ExtentWidthChange == 0 && e.ExtentHeightChange == 0))
        {
            return;
        }

        _keepCenter = null;

        // Offsets outside the scroll range are clamped by the ScrollViewer, so centres near an
        // edge end up at that edge.
        Scroller.ScrollToHorizontalOffset(center.X * Scroller.ExtentWidth - Scroller.ViewportWidth / 2);
        Scroller.ScrollToVerticalOffset(center.Y * Scroller.ExtentHeight - Scroller.ViewportHeight / 2);
    }

    private void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            FitHeader();
        }
    }

    /// <summary>
    /// Loaded priority runs the fit after the changed text has been laid out, so the measured
    /// widths are current.
    /// </summary>
    private void FitHeaderSoon() => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitHeader);

    /// <summary>
    /// Shortens the page indicator while the viewer column is too narrow to carry it whole.
    /// </summary>
    private void FitHeader()
    {
        double available = HeaderBar.ActualWidth;

        if (available <= 0)
        {
            return;
        }

        // Everything is made visible first so each call starts from the full header.
        PageLabel.Visibility = Visibility.Visible;
        PageCountLabel.Visibility = Visibility.Visible;
        PageBox.Visibility = Visibility.Visible;

        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        // Measuring with unlimited space gives each group's natural width, not the width it was
        // last squeezed to.
        StartGroup.Measure(infinite);
        ZoomGroup.Measure(infinite);
        DockGroup.Measure(infinite);

        double start = StartGroup.DesiredSize.Width, ends = ZoomGroup.DesiredSize.Width + DockGroup.DesiredSize.Width;

        // Items are dropped in order of importance: the "Page" label, then the page count, and the
        // page box only if the start group alone still does not fit. Example: with 300 available,
        // a start group of 200 and end groups of 150, the label is dropped first.
        if (start + ends > available)
        {
            PageLabel.Visibility = Visibility.Collapsed;
            start -= PageLabel.DesiredSize.Width;
        }

        if (start + ends > available)
        {
            PageCountLabel.Visibility = Visibility.Collapsed;
            start -= PageCountLabel.DesiredSize.Width;
        }

        if (start > available)
        {
            PageBox.Visibility = Visibility.Collapsed;
        }
    }
}
