/*
 * Keeps each document-map tile's thumbnail in step with the tile's binding. Ensure turns the
 * tile's first page into a render request. It shows a cached image at once, leaves a request that
 * already failed blank, and otherwise adds the tile to a FlipGuardQueue. The queue is given a
 * pause timer, the Distance ordering and the Start callback. When the timer fires after QuietTime
 * without a restart, OnQuiet lets the queue start tiles; Start launches LoadAsync, which shows the
 * image only if the tile still wants that request. A failure is recorded so that request is never
 * queued again, and every load reports Finished to the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using SelsaRel.App.ViewModels;
using SelsaRel.Core.Model;
using SelsaRel.Pdf;

namespace SelsaRel.App.Services;

/// <summary>
///     Fills the document map's thumbnails.
///     <para>
///         A document's thumbnail is the first page of its first group. It is requested when the
///         tile that shows it is bound, and abandoned when that tile's binding goes.
///     </para>
///     <para>
///         Waiting tiles are only started once scrolling has paused for <see cref="QuietTime"/>,
///         nearest the view's middle first. A render that failed is not retried for the same request.
///     </para>
/// </summary>
public sealed class MapThumbnailLoader
{
    /// <summary>How long scrolling must have paused before any thumbnail renders.</summary>
    public static readonly TimeSpan QuietTime = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Supplies the page-availability check, the thumbnail request for a page and the thumbnail
    /// cache.
    /// </summary>
    private readonly SessionContext _context;

    /// <summary>Waiting requests, and the requests in flight. Nothing renders while scrolling.</summary>
    private readonly FlipGuardQueue<DocumentMapTileViewModel> _queue;

    /// <summary>Where the view's middle is, in grid rows.</summary>
    private double _centreRow;

    /// <summary><see cref="FlipGuardQueue{T}.StartedCount"/> as the last quiet tick found it.</summary>
    private long _startedBeforeTick;

    /// <summary>
    ///     Requests whose render or decode has already thrown, so rebinding a tile does not begin
    ///     again what just failed - only a cancelled load, which succeeds next time, is retried.
    /// </summary>
    private readonly HashSet<RenderRequest> _failed = new();

    /// <summary>Milliseconds since the last movement, for finding where a pause is not yet long enough.</summary>
    private readonly Stopwatch _sinceMove = new();

    /// <summary>
    /// The timer is created before the queue and its Tick is wired afterwards, because OnQuiet
    /// forwards to the queue.
    /// </summary>
    public MapThumbnailLoader(SessionContext context, Dispatcher dispatcher)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        QuietTimer timer = new(dispatcher);

        _queue = new(timer, Distance, Start, 2);
        timer.Tick = OnQuiet;
    }

    /// <summary>
    ///     How many tiles are still to wait for a thumbnail - counted even while scrolling is
    ///     holding them back, where <see cref="InFlight"/> is always zero.
    /// </summary>
    public int WaitingCount => _queue.WaitingCount;

    public int InFlight => _queue.InFlight;

    public void SetEnabled(bool enabled) => _queue.SetEnabled(enabled);

    /// <summary>Forgets one pause's own extent, for the breaks between flings.</summary>
    public void BreakQuiet() => _queue.BreakQuiet();

    /// <summary>Where the view's middle is, in grid rows.</summary>
    public void SetViewportCentre(double row)
    {
        // NaN and infinite rows are ignored, and the previous centre is kept.
        if (double.IsFinite(row))
        {
            _centreRow = row;
        }
    }

    /// <summary>
    ///     Brings a bound tile's thumbnail up to date, and asks for the right one if there is none yet.
    ///     <para>
    ///         Idempotent for the binding it gets called on, so the map may call it whenever a binding
    ///         arrives.
    ///     </para>
    /// </summary>
    public void Ensure(DocumentMapTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);

        PageRecord? first = tile.FirstPageRecord;
        // A tile with no first page, or whose page is unavailable, is handled as a cancel, so any
        // earlier thumbnail is cleared.
        if (first is null || _context.IsPageUnavailable(first))
        {
            Cancel(tile);
            return;
        }

        RenderRequest request = _context.Pdf.ThumbnailRequest(first);
        // Idempotence: the same request that is already shown, loading or waiting returns here, so
        // repeated bindings queue nothing twice.
        if (tile.Requested == request && (tile.Thumbnail != null || tile.Loading != null || _queue.IsWaiting(tile)))
        {
            return;
        }

        // The request changed, or nothing is under way for it. Any older load is cancelled first,
        // so LoadAsync's own check discards its result.
        tile.Loading?.Cancel();
        tile.Loading = null;
        tile.Requested = request;

        // A cache hit is shown at once and taken out of the queue.
        if (_context.Pdf.Thumbnails.TryGet(request, out BitmapSource? cached) && cached != null)
        {
            _queue.Remove(tile);
            tile.SetThumbnail(cached);
            return;
        }

        // Cleared so the previous request's image does not show while this one waits.
        tile.SetThumbnail(null);

        // A request whose render already threw is not queued again; the tile stays blank.
        if (_failed.Contains(request))
        {
            _queue.Remove(tile);
            return;
        }

        _queue.Add(tile);
    }

    /// <summary>Abandons a tile's thumbnail, for a cell whose binding has gone.</summary>
    public void Cancel(DocumentMapTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);

        _queue.Remove(tile);

        tile.Loading?.Cancel();
        tile.Loading = null;
        tile.Requested = null;
        tile.SetThumbnail(null);
    }

    public void Stop()
    {
        // Disabled before clearing, so the queue stops starting tiles before its contents go.
        _queue.SetEnabled(false);
        _queue.Clear();
    }

    /// <summary>Runs one pause's thumbnails.</summary>
    private void OnQuiet() => _queue.OnQuiet();

    /// <summary>Nearest the view's middle first, by row and then by column within the row.</summary>
    private double Distance(DocumentMapTileViewModel tile) =>
        Math.Abs(tile.RowIndex - _centreRow) + tile.ColumnIndex * 1e-3;

    /// <summary>Begins one tile's render and decode, off the calling thread.</summary>
    private bool Start(DocumentMapTileViewModel tile)
    {
        // A tile that no longer wants a thumbnail, or has no request, is not started and reports
        // false to the queue.
        if (!tile.WantsThumbnail || tile.Requested is not { } request)
        {
            return false;
        }

        // The token source is stored on the tile before the load begins, so Ensure and Cancel can
        // cancel it.
        CancellationTokenSource loading = tile.Loading = new();
        // Not awaited. LoadAsync handles its own exceptions and always reports Finished to the
        // queue.
        LoadAsync(tile, request, loading);
        return true;
    }

    private async Task LoadAsync(DocumentMapTileViewModel tile, RenderRequest request, CancellationTokenSource loading)
    {
        try
        {
            BitmapSource image = await _context.Pdf.Thumbnails.GetAsync(
                request, RenderPriority.Low, loading.Token);

            // Only while the tile still wants this very render.
            if (!loading.IsCancellationRequested && tile.WantsThumbnail && tile.Requested == request)
            {
                tile.SetThumbnail(image);
            }
        }
        catch (OperationCanceledException)
        {
            // Rebound or scrolled off; nothing to show.
        }
        catch (Exception ex)
        {
            // A throw that follows cancellation is not recorded as a failure, so that request can
            // be retried on a later Ensure.
            if (!loading.IsCancellationRequested)
            {
                _failed.Add(request);
                AppLog.Warn($"Map thumbnail of document {tile.DocumentIndex + 1} failed", ex);
            }
        }
        finally
        {
            // Only this load's own source is cleared. A newer load that Ensure started on the same
            // tile keeps its source.
            if (ReferenceEquals(tile.Loading, loading))
            {
                tile.Loading = null;
            }

            // Lets the queue start the next waiting tile.
            _queue.Finished();
        }
    }

    [Conditional("DEBUG")]
    private void MarkMove() => _sinceMove.Restart();

    [Conditional("DEBUG")]
    private void LogTick(int started) => _startedBeforeTick = _queue.StartedCount - started;

    [Conditional("DEBUG")]
    private void LogFinished(int started)
    {
        if (started <= 0 && _queue.InFlight == 0 && _queue.WaitingCount == 0
            && _queue.StartedCount > _startedBeforeTick)
        {
            AppLog.Info(
                $"Map thumbnails: idle ({_queue.StartedCount - _startedBeforeTick} started since the quiet tick, {_sinceMove.ElapsedMilliseconds} ms after the last move)");
            _startedBeforeTick = _queue.StartedCount;
        }
    }

    [Conditional("DEBUG")]
    private void LogStarted(int started) => AppLog.Info(
        $"Map thumbnails: started {started} (in flight {_queue.InFlight}, waiting {_queue.WaitingCount}, {_sinceMove.ElapsedMilliseconds} ms after the last move)");

    /// <summary>The map's pause detector: fires once after <see cref="QuietTime"/> without a restart.</summary>
    private sealed class QuietTimer : IQuietTimer
    {
        private readonly DispatcherTimer _timer;

        public QuietTimer(Dispatcher dispatcher)
        {
            // Background priority, so the tick waits behind input and layout work on the
            // dispatcher.
            _timer = new(DispatcherPriority.Background, dispatcher) { Interval = QuietTime };
            // Stopping inside the handler makes the timer fire once per Start rather than
            // repeatedly.
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                Tick?.Invoke();
            };
        }

        public Action? Tick { get; set; }

        public bool IsRunning => _timer.IsEnabled;

        /// <summary>
        /// Stopping first restarts the countdown, so each call pushes the tick a full QuietTime
        /// into the future.
        /// </summary>
        public void Start()
        {
            _timer.Stop();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
