/*
 * Keeps one background walk over the open project's pages. The walk checks each page's text layer
 * and recognises the pages that still need OCR, so an export finds their words already cached. On
 * the UI thread, the service turns project edits into page keys and either patches the running
 * walk or replaces it. When it replaces a walk, whatever the old walk settled carries over if the
 * session and settings key are the same. The walk builds itself on the thread pool and runs up to
 * a lane limit of worker tasks, which share its queues and counters under one lock. A
 * background-priority timer polls the walk's counts into Progress until nothing is busy or
 * changing.
 */
using System.Windows.Threading;
using SelsaRel.App.ViewModels;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>
/// Keeps every page of the open project checked and recognised in the background, so that exporting
/// finds the recognised words already in the worker pool's cache. Everything runs at background priority.
/// </summary>
public sealed class BackgroundOcrService : IDisposable
{
    /// <summary>
    /// The walk starts this many pages before the current one, so the pages just behind it are
    /// recognised early too.
    /// </summary>
    private const int PagesBehindCurrent = 8;
    /// <summary>
    /// How often the timer polls the walk's counters. Polling means lanes never raise events
    /// themselves; only the UI thread publishes Progress.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(300);
    private readonly WorkerPoolService _workers;
    private readonly PdfService _pdf;
    private readonly DispatcherTimer _progressTimer;
    /// <summary>
    /// Set together by Attach and null before it, so every entry point checks them or relies on a
    /// caller that already did.
    /// </summary>
    private ProjectSession? _session;
    private SessionContext? _context;
    /// <summary>
    /// The walk's key for every page, in the session's order; <c>null</c> for pages that aren't walked.
    /// Read and updated on the UI thread.
    /// </summary>
    private OcrPageKey?[] _keys = [];
    /// <summary>
    /// The walk now running, or null; a restart cancels it and replaces it with a new one.
    /// </summary>
    private Walk? _walk;
    private bool _disposed;

    public BackgroundOcrService(WorkerPoolService workers, PdfService pdf, Dispatcher dispatcher)
    {
        _workers = workers ?? throw new ArgumentNullException(nameof(workers));
        _pdf = pdf ?? throw new ArgumentNullException(nameof(pdf));
        // The timer is created stopped; Restart and ApplyPageEdits start it, and PublishProgress
        // stops it again once the walk is idle.
        _progressTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = ProgressInterval,
        };
        // Ticks pass stopWhenIdle so the timer can switch itself off; see PublishProgress for when
        // that happens.
        _progressTimer.Tick += (_, _) => PublishProgress(stopWhenIdle: true);
        _workers.AttachBackgroundOcr(this);
    }

    /// <summary>
    /// What the background walk still has to do, counted in pages (a repeated page is one check).
    /// Published only when a count or the busy state actually changes.
    /// </summary>
    public BackgroundOcrProgress Progress { get; private set; }

    /// <summary>Raised on the UI thread when <see cref="Progress"/> changes.</summary>
    public event EventHandler? ProgressChanged;

    /// <summary>
    /// A copy of the export's OCR settings for the background walk. <c>null</c> means the defaults.
    /// </summary>
    public static OcrSettings CopySettings(OcrSettings? settings)
    {
        // A null project setting means the defaults, the same as CurrentSettingsKey assumes.
        // Copying the five values into a new object means a later change to a property of the
        // project's object doesn't alter the settings a running walk recognises with.
        settings ??= new OcrSettings();
        return new OcrSettings
        {
            Source = settings.Source,
            Languages = settings.Languages,
            Dpi = settings.Dpi,
            MinTextLayerChars = settings.MinTextLayerChars,
            LowConfidenceThreshold = settings.LowConfidenceThreshold,
        };
    }

    /// <summary>
    /// Starts keeping <paramref name="session"/>'s pages recognised from <paramref name="currentPage"/>
    /// onwards. Called when a project opens; later changes arrive through <see cref="OnSessionChanged"/>
    /// and <see cref="Restart"/>.
    /// </summary>
    public void Attach(ProjectSession session, SessionContext context, int currentPage)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // The first walk starts at once, seeded by nothing because there was no previous walk for
        // this session.
        Restart(currentPage);
    }

    /// <summary>
    /// Keeps the walk in step with the project's edits: <see cref="ProjectChangeKind.Pages"/>
    /// updates the keys of the edited pages, a settings change restarts the walk only when the settings
    /// key changed, and any other change restarts it.
    /// </summary>
    public void OnSessionChanged(ProjectChangedEventArgs change, int currentPage)
    {
        ArgumentNullException.ThrowIfNull(change);
        ProjectSession? session = _session;
        // Changes that arrive after Dispose, or before Attach, are ignored.
        if (_disposed || session is null)
        {
            return;
        }
        switch (change.Kind)
        {
            case ProjectChangeKind.Pages:
                // With no walk there is nothing to patch; the next Restart builds every key afresh
                // anyway.
                if (_walk is null)
                {
                    return;
                }
                // Keys are patched index by index, which only works when the edit names a page
                // range and the page count is unchanged; otherwise the whole walk is rebuilt. For
                // example, a page inserted into 40 pages leaves 41 pages against 40 keys, so the
                // walk restarts.
                if (change.FirstPage < 0 || _keys.Length != session.PageCount)
                {
                    Restart(currentPage);
                    return;
                }
                ApplyPageEdits(change.FirstPage, change.LastPage);
                break;
            case ProjectChangeKind.Settings:
                // Both sides can be null. With no walk and nothing to recognise, nothing happens.
                // With no walk but a key now available (say, text export just switched on), the
                // walk restarts.
                if (CurrentSettingsKey() != _walk?.SettingsKey)
                {
                    Restart(currentPage);
                }
                break;
            default:
                Restart(currentPage);
                break;
        }
    }

    /// <summary>
    /// Starts a fresh walk over the session's current pages (when there's anything to do), starting
    /// a few pages before <paramref name="currentPage"/>, the page being reviewed.
    /// </summary>
    public void Restart(int currentPage)
    {
        if (_disposed)
        {
            return;
        }

        Walk? previous = _walk;
        _walk = null;
        // The old walk is detached before it is cancelled but kept in previous, so a matching new
        // walk can still inherit its settled states.
        previous?.Cancel();

        string? settingsKey = CurrentSettingsKey();
        ProjectSession? session = _session;
        SessionContext? context = _context;
        WorkerPool? pool = _workers.ReadyPool;
        // Any missing piece means there is nothing to walk. The keys are cleared, and with no walk
        // the published progress falls back to its default.
        if (settingsKey is null || session is null || context is null || pool is null)
        {
            _keys = [];
            PublishProgress(stopWhenIdle: true);
            return;
        }

        _keys = BuildKeys(session, context);
        // TryAdd keeps the first path listed for a source id if the project lists an id twice.
        Dictionary<int, string> paths = new();
        foreach (SourceFile source in session.Project.Sources)
        {
            paths.TryAdd(source.Id, source.Path);
        }
        // Build runs on another thread while ApplyPageEdits keeps rewriting _keys on the UI
        // thread, so the walk gets its own copy.
        OcrPageKey?[] keys = (OcrPageKey?[])_keys.Clone();
        // For example, current page 20 of 100 starts at 12; current page 3 starts at 0; current
        // page 30 of 25 starts at the last index, 24. An empty array starts at 0 and walks
        // nothing.
        int start = keys.Length == 0 ? 0 : Math.Clamp(currentPage - PagesBehindCurrent, 0, keys.Length - 1);
        // A walk for the same session and settings passes on what it already knows to the new one.
        Walk? reuse = previous is not null && ReferenceEquals(previous.Session, session) && previous.SettingsKey == settingsKey
            ? previous
            : null;
        // At least one lane is allowed even when the pool reports no workers. The text-layer
        // counts are shared with the PDF service, so a count made by either side is reused by the
        // other.
        Walk walk = new(_workers, pool, session, settingsKey, CopySettings(session.Project.Export.Ocr), _pdf.TextLayerCharCounts, Math.Max(1, _workers.WorkerCount), reuse);
        _walk = walk;

        // The walk is built off the UI thread; the progress timer reports while it works.
        _ = Task.Run(() => walk.Build(keys, paths, start));
        // Passing false publishes the new walk's first state without letting this call stop the
        // timer it just started.
        _progressTimer.Start();
        PublishProgress(stopWhenIdle: false);
    }

    /// <summary>Stops the walk, discarding what it has found. The recognised words stay in the pool's cache.</summary>
    public void Stop()
    {
        Walk? walk = _walk;
        _walk = null;
        // Detached before it is cancelled, as in Restart, but this walk is not kept for reuse.
        walk?.Cancel();
        _keys = [];
        PublishProgress(stopWhenIdle: true);
    }

    /// <summary>
    /// The effort setting changed: lets the walk start more lanes if the new limit allows them.
    /// </summary>
    public void OnEffortChanged() => _walk?.Kick();

    /// <summary>
    /// The background's view of one page's OCR: <see cref="BackgroundPageState.Unknown"/> for any page
    /// the walk has nothing to say about, or when there's no walk.
    /// </summary>
    public BackgroundPageState StateOf(OcrPageKey page) => _walk?.StateOf(page) ?? BackgroundPageState.Unknown;

    /// <summary>
    /// The page states this walk has settled, for an export of <paramref name="session"/> to start from.
    /// <c>null</c> when there's no walk or the walk belongs to another session.
    /// </summary>
    public BackgroundOcrStates? SnapshotStates(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // _walk is read once, so the session check and the snapshot use the same walk even if the
        // UI thread swaps it meanwhile.
        Walk? walk = Volatile.Read(ref _walk);
        if (walk is null || !ReferenceEquals(walk.Session, session))
        {
            return null;
        }
        // A walk that hasn't built yet answers with what the walk it continues had settled.
        return walk.SnapshotStates();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so OnSessionChanged and Restart ignore calls made during or after disposal.
        _disposed = true;
        _progressTimer.Stop();
        // Cancelling stops the lanes at their next wait or take. Their late results are dropped by
        // Record.
        _walk?.Cancel();
        _walk = null;
    }

    /// <summary>
    /// The settings key of a recognition done now, or <c>null</c> when nothing is to be recognised:
    /// no pages, background OCR off, text export off, text layer only, the OCR engine not ready, or
    /// settings the workers reject.
    /// </summary>
    private string? CurrentSettingsKey()
    {
        ProjectSession? session = _session;
        // Sessions with no pages, and background OCR switched off in the worker pool, give no key.
        if (session is not { PageCount: > 0 } || !_workers.IsBackgroundOcrOn)
        {
            return null;
        }
        ExportSettings exportSettings = session.Project.Export;
        // A project with no OCR settings is treated as having the defaults, matching CopySettings.
        OcrSettings ocr = exportSettings.Ocr ?? new OcrSettings();
        if (!exportSettings.ExportText
            || ocr.Source == TextSource.TextLayerOnly
            || _workers.OcrState != OcrEngineState.Ready)
        {
            // Nothing would be recognised: the text isn't exported, only the text layer is used, or
            // the OCR engine can't run.
            return null;
        }
        // Settings the workers reject are settings no export recognises with.
        if (_workers.CheckSettings(ocr) is not null)
        {
            return null;
        }
        // This key decides both whether an export-settings change restarts the walk and whether a
        // new walk may reuse the old walk's states.
        return OcrForecast.SettingsKeyFor(ocr);
    }

    /// <summary>
    /// The session's pages in their order, with the key each one's OCR walk uses; <c>null</c> for
    /// pages that aren't walked - excluded, or on unavailable sources.
    /// </summary>
    private static OcrPageKey?[] BuildKeys(ProjectSession session, SessionContext context)
    {
        // One slot per session page, by index, which lets ApplyPageEdits compare old and new keys
        // at the same position.
        OcrPageKey?[] keys = new OcrPageKey?[session.PageCount];
        for (int index = 0; index < keys.Length; index++)
        {
            keys[index] = KeyFor(session, context, index);
        }
        return keys;
    }

    /// <summary>
    /// One page's OCR walk key, or <c>null</c> for pages that aren't walked - see
    /// <see cref="BuildKeys"/>.
    /// </summary>
    private static OcrPageKey? KeyFor(ProjectSession session, SessionContext context, int pageIndex)
    {
        PageRecord page = session.Pages[pageIndex];
        // The key is the source, the page within it and the rotation. Two tiles showing the same
        // source page with the same turns share one key, and so one unit of work.
        return page.Excluded || context.IsPageUnavailable(page)
            ? null
            : new OcrPageKey(page.SourceId, page.SourcePageIndex, page.QuarterTurns);
    }

    /// <summary>
    /// Recomputes the keys of the edited pages and hands every key that changed to the walk.
    /// </summary>
    private void ApplyPageEdits(int firstPage, int lastPage)
    {
        ProjectSession? session = _session;
        SessionContext? context = _context;
        List<PageEdit>? edits = null;
        // The range is clamped to the keys array, so an edit range reaching past the end only
        // updates pages that exist.
        int last = Math.Min(lastPage, _keys.Length - 1);
        for (int pageIndex = Math.Max(0, firstPage); pageIndex <= last; pageIndex++)
        {
            // Only reached from OnSessionChanged after its session check, and Attach sets the
            // session and the context together.
            OcrPageKey? key = KeyFor(session!, context!, pageIndex);
            OcrPageKey? old = _keys[pageIndex];
            // Unchanged keys aren't sent, so an edit that leaves a page's source, index and
            // rotation alone costs the walk nothing.
            if (key == old)
            {
                continue;
            }
            _keys[pageIndex] = key;
            // A key whose source the context can't find gets a null path. The walk then only drops
            // the old key and admits nothing.
            string? path = key is { } current ? context!.Source(current.SourceId)?.Path : null;
            (edits ??= []).Add(new PageEdit(old, key, path));
        }
        // Keys are updated even without a walk. The timer restarts so the counts the edits change
        // get published.
        if (edits is not null && _walk is { } walk)
        {
            walk.ApplyEdits(edits);
            _progressTimer.Start();
        }
    }

    private void PublishProgress(bool stopWhenIdle)
    {
        // No walk publishes the default progress.
        BackgroundOcrProgress progress = _walk?.Snapshot() ?? default;
        bool changed = progress != Progress;
        // The timer stops only on a tick that finds the walk idle and nothing new, so the last
        // change is always published on the tick before it stops.
        if (stopWhenIdle && !progress.Busy && !changed)
        {
            _progressTimer.Stop();
        }
        if (!changed)
        {
            return;
        }
        Progress = progress;
        ProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The walk's work for one page: how many of the project's tiles show it, and what its OCR is now
    /// thought to give (<see cref="BackgroundPageState.Unknown"/> until it's been looked at).
    /// </summary>
    private sealed class Entry(string path, long order)
    {
        public string Path { get; } = path;
        public long Order { get; } = order;
        public int Pages { get; set; }
        public BackgroundPageState State { get; set; }
        public bool InFlight { get; set; }
    }

    /// <summary>
    /// One page's walk key before and after an edit, with the source path of the new key.
    /// </summary>
    private readonly record struct PageEdit(OcrPageKey? Old, OcrPageKey? New, string? Path);

    /// <summary>
    /// One walk over the session's pages: checks each page's text layer, recognises the pages that
    /// need OCR, and waits while an export runs. <see cref="Cancel"/> stops it.
    /// </summary>
    private sealed class Walk
    {
        /// <summary>
        /// Caps the warnings one walk writes, so a source that fails on every page doesn't flood
        /// the log.
        /// </summary>
        private const int MaxLoggedErrors = 20;
        private readonly WorkerPoolService _workers;
        private readonly SelsaRel.Workers.WorkerPool _pool;
        private readonly OcrSettings _settings;
        /// <summary>
        /// Keyed by source and page, not rotation: turning a page doesn't need its text layer
        /// counted again.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(int SourceId, int PageIndex), int> _textLayerCounts;
        private readonly int _maxLanes;
        /// <summary>
        /// Guards the entries, both queues, the counters, _previous, _pendingEdits and _lanes.
        /// Lanes and the UI thread all take it.
        /// </summary>
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cancellation = new();
        private readonly Dictionary<OcrPageKey, Entry> _entries = new();
        /// <summary>
        /// Both queues hand out the smallest order first. Entries that went stale after an edit or
        /// a state change are skipped when dequeued, not removed.
        /// </summary>
        private readonly PriorityQueue<OcrPageKey, long> _toCheck = new();
        private readonly PriorityQueue<OcrPageKey, long> _toRecognize = new();
        /// <summary>
        /// The walk this one continues, whose settled states seed it; <c>null</c> once
        /// <see cref="Build"/> has run, or when there wasn't one.
        /// </summary>
        private Walk? _previous;
        /// <summary>
        /// Orders for pages added by edits, counting down below zero so they're taken before the rest
        /// of the walk.
        /// </summary>
        private long _editOrder;
        /// <summary>
        /// Non-null means Build hasn't run yet. While it is non-null, Kick starts no lanes,
        /// Snapshot reports busy and KnownStates defers to _previous.
        /// </summary>
        private List<PageEdit>? _pendingEdits = [];
        /// <summary>
        /// Lanes running or about to run. Kick raises it before spawning, and each lane lowers it
        /// once, either in TryTake or in its finally block.
        /// </summary>
        private int _lanes;
        /// <summary>
        /// Counts of pages (keys, not tiles) by state, kept by Tally; NoOcrNeeded pages aren't
        /// counted in any of them.
        /// </summary>
        private int _checking;
        private int _needOcr;
        private int _ready;
        private int _failed;
        private int _loggedErrors;
        private int _loggedLimitFailure;

        public Walk(WorkerPoolService workers, SelsaRel.Workers.WorkerPool pool, ProjectSession session, string settingsKey, OcrSettings settings, System.Collections.Concurrent.ConcurrentDictionary<(int, int), int> textLayerCounts, int maxLanes, Walk? previous)
        {
            _workers = workers;
            _pool = pool;
            Session = session;
            SettingsKey = settingsKey;
            _settings = settings;
            _textLayerCounts = textLayerCounts;
            _maxLanes = maxLanes;
            _previous = previous;
        }

        public ProjectSession Session { get; }
        public string SettingsKey { get; }

        /// <summary>
        /// Lanes stop at their next export wait, page job or take. Build, Kick and Record all check
        /// the token and do nothing once it's set.
        /// </summary>
        public void Cancel() => _cancellation.Cancel();

        /// <summary>
        /// The pages to walk, starting at offset <paramref name="start"/> and wrapping; each page's
        /// order is its walk position. <paramref name="paths"/> holds the project's source
        /// paths by id; pages whose source isn't there are skipped.
        /// </summary>
        public void Build(OcrPageKey?[] keys, IReadOnlyDictionary<int, string> paths, int start)
        {
            try
            {
                // What the previous walk settled seeds this one; it's read outside this walk's lock.
                Walk? previous;
                lock (_gate)
                {
                    previous = _previous;
                }
                // KnownStates takes the previous walk's lock, so holding this walk's lock as well
                // would nest the two locks. If the previous walk never built, the call carries on
                // back along the chain.
                Dictionary<OcrPageKey, BackgroundPageState>? known = previous?.KnownStates();

                lock (_gate)
                {
                    // A walk cancelled before building keeps its pending list, so it never starts
                    // lanes and stays out of any later reuse.
                    if (_cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    // Dropped once seeded, so a chain of replaced walks isn't kept alive.
                    _previous = null;
                    long order = 0;
                    for (int offset = 0; offset < keys.Length; offset++)
                    {
                        // Wraps past the end. With 10 keys and start 7, positions run 7, 8, 9, 0,
                        // …, 6, and only walked pages take an order, so orders stay dense from 0.
                        int position = start + offset;
                        if (position >= keys.Length)
                        {
                            position -= keys.Length;
                        }
                        if (keys[position] is { } key && paths.TryGetValue(key.SourceId, out string? path))
                        {
                            AddLocked(key, path, order++, known);
                        }
                    }
                    // Edits that arrived before the walk was built apply on top of it.
                    foreach (PageEdit edit in _pendingEdits!)
                    {
                        ApplyEditLocked(edit);
                    }
                    _pendingEdits = null;
                }

                // Lanes start after the lock is released, because Kick takes the lock itself.
                Kick();
            }
            catch (Exception ex)
            {
                // Nothing awaits Build, so its failures end here, logged.
                AppLog.Warn("Background OCR couldn't start", ex);
            }
        }

        /// <summary>
        /// Applies a batch of page edits to the walk's entries; before <see cref="Build"/> has run, the
        /// batch waits until it does.
        /// </summary>
        public void ApplyEdits(IReadOnlyList<PageEdit> edits)
        {
            lock (_gate)
            {
                // Before Build, edits are kept in arrival order and replayed over the built
                // entries.
                if (_pendingEdits is not null)
                {
                    _pendingEdits.AddRange(edits);
                    return;
                }
                foreach (PageEdit edit in edits)
                {
                    ApplyEditLocked(edit);
                }
            }

            // An admitted page may need a lane the walk didn't have.
            Kick();
        }

        public BackgroundPageState StateOf(OcrPageKey page)
        {
            lock (_gate)
            {
                return _entries.TryGetValue(page, out Entry? entry) ? entry.State : BackgroundPageState.Unknown;
            }
        }

        /// <summary>
        /// Every page state this walk has settled, with the settings key they were settled under.
        /// </summary>
        public BackgroundOcrStates SnapshotStates()
        {
            return new BackgroundOcrStates(SettingsKey, KnownStates());
        }

        /// <summary>
        /// Every page state this walk has settled, by page key; unknown pages are absent. A walk that
        /// hasn't been built yet passes on what the walk it continues knows.
        /// </summary>
        private Dictionary<OcrPageKey, BackgroundPageState> KnownStates()
        {
            Walk? inherited;
            lock (_gate)
            {
                // An unbuilt walk has no entries of its own yet, so it answers with what the walk
                // it continues knows. That call is made after this lock is released.
                if (_pendingEdits is not null)
                {
                    inherited = _previous;
                }
                else
                {
                    Dictionary<OcrPageKey, BackgroundPageState> states = new(_entries.Count);
                    foreach (KeyValuePair<OcrPageKey, Entry> entry in _entries)
                    {
                        // Unknown pages are left out, so a walk seeded from this snapshot checks
                        // them again.
                        if (entry.Value.State != BackgroundPageState.Unknown)
                        {
                            states[entry.Key] = entry.Value.State;
                        }
                    }
                    return states;
                }
            }

            // The end of the chain, or a walk with no predecessor, gives an empty map.
            return inherited?.KnownStates() ?? [];
        }

        public BackgroundOcrProgress Snapshot()
        {
            // Read outside the lock because it asks the worker pool service.
            bool exportRunning = _workers.IsExportRunning;
            lock (_gate)
            {
                // The waiting flag is set only while the walk has work and an export holds its
                // lanes back. An idle walk never reports waiting.
                bool busy = _pendingEdits is not null || _lanes > 0;
                return new BackgroundOcrProgress(true, busy, busy && exportRunning, _checking, _needOcr, _ready, _failed);
            }
        }

        /// <summary>
        /// Applies one edit: the old key loses a tile (and leaves when none is left), and the new key
        /// is admitted ahead of the walk's own pages.
        /// </summary>
        private void ApplyEditLocked(PageEdit edit)
        {
            // The key leaves only with its last tile, taking its count out of the totals. Copies
            // of it still queued are skipped later, and a lane's late result for it is dropped by
            // Record.
            if (edit.Old is { } old && _entries.TryGetValue(old, out Entry? entry))
            {
                if (--entry.Pages == 0)
                {
                    Tally(entry.State, -1);
                    _entries.Remove(old);
                }
            }
            if (edit.New is { } key && edit.Path is { } path)
            {
                // Edit orders count down, so the newest edit comes first. Edits giving orders -1
                // and then -2 are taken as -2, then -1, and both go ahead of the walk's own pages
                // from 0 up.
                AddLocked(key, path, --_editOrder);
            }
        }

        private void AddLocked(OcrPageKey key, string path, long order, Dictionary<OcrPageKey, BackgroundPageState>? known = null)
        {
            // A page occurs once per tile showing it; it's one unit of work for the walk.
            if (_entries.TryGetValue(key, out Entry? entry))
            {
                // Another tile of a known key adds to its count; the first tile's path and order
                // stay.
                entry.Pages++;
                return;
            }

            entry = new Entry(path, order) { Pages = 1 };
            // The seed is only passed by Build, and only from a walk with the same session and
            // settings key.
            if (known is not null && known.TryGetValue(key, out BackgroundPageState state))
            {
                // Already settled under the same settings key by the walk this one continues.
                entry.State = state;
            }
            _entries.Add(key, entry);
            Tally(entry.State, +1);
            // Counted and queued in the same step, so the totals always match the entries.
            Enqueue(key, entry);
        }

        private void Enqueue(OcrPageKey key, Entry entry)
        {
            // NoOcrNeeded, Ready and Failed pages are settled and never queued.
            if (entry.State == BackgroundPageState.Unknown)
            {
                _toCheck.Enqueue(key, entry.Order);
            }
            else if (entry.State == BackgroundPageState.NeedsOcr)
            {
                // Failed and settled pages stay put: the background walk doesn't retry a page that failed.
                _toRecognize.Enqueue(key, entry.Order);
            }
        }

        private void Tally(BackgroundPageState state, int delta)
        {
            // Pages that needed OCR count there whatever came of it.
            switch (state)
            {
                // For example, a page moving from NeedsOcr to Ready takes one off needOcr and then
                // adds one back, and adds one to ready; needOcr counts every page found to need
                // OCR.
                case BackgroundPageState.Unknown:
                    _checking += delta;
                    break;
                case BackgroundPageState.NeedsOcr:
                    _needOcr += delta;
                    break;
                case BackgroundPageState.Ready:
                    _needOcr += delta;
                    _ready += delta;
                    break;
                case BackgroundPageState.Failed:
                    _needOcr += delta;
                    _failed += delta;
                    break;
            }
        }

        /// <summary>
        /// Starts lanes up to the pool's background limit, at most one per pending page. Does nothing
        /// before the walk is built or once it's cancelled.
        /// </summary>
        public void Kick()
        {
            // Read before taking the lock because it asks the pool.
            int limit = LaneLimit();
            int start;
            lock (_gate)
            {
                if (_cancellation.IsCancellationRequested || _pendingEdits is not null)
                {
                    return;
                }
                int pending = _toCheck.Count + _toRecognize.Count;
                int want = Math.Min(limit, pending);
                // For example, a limit of 4, 10 queued keys and 1 lane gives 3 new lanes. Queued
                // keys can include stale copies, so a new lane may find nothing and leave.
                start = Math.Max(0, want - _lanes);
                // Counted before spawning: a lane that finds nothing to do gives its count back itself.
                _lanes += start;
            }
            for (int lane = 0; lane < start; lane++)
            {
                _ = Task.Run(RunLaneAsync);
            }
        }

        private async Task RunLaneAsync()
        {
            CancellationToken token = _cancellation.Token;
            bool counted = true;
            try
            {
                while (true)
                {
                    // Waits while an export runs.
                    Task exportGate = _workers.WhenNoExportRunningAsync();
                    if (!exportGate.IsCompleted)
                    {
                        await exportGate.WaitAsync(token).ConfigureAwait(false);
                    }

                    if (!TryTake(out OcrPageKey key, out string path, out bool recognize))
                    {
                        // TryTake already gave the lane's count back when it found no work.
                        counted = false;
                        return;
                    }

                    BackgroundPageState state;
                    try
                    {
                        state = recognize
                            ? await RecognizeAsync(key, path, token).ConfigureAwait(false)
                            : await CheckAsync(key, path, token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
                    {
                        LogError(key, path, recognize, ex);
                        state = BackgroundPageState.Failed;
                    }
                    Record(key, state);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancelled by a restart, an export, or the project closing.
            }
            catch (Exception ex)
            {
                // An unexpected failure ends only this lane; finally gives its count back, and a
                // later Kick can start another.
                AppLog.Warn("A background OCR lane stopped", ex);
            }
            finally
            {
                if (counted)
                {
                    lock (_gate)
                    {
                        _lanes--;
                    }
                }
            }
        }

        /// <summary>The smaller of the walk's lane maximum and the pool's background limit, re-read as the walk goes.</summary>
        private int LaneLimit()
        {
            try
            {
                // Re-read on every take, so a change to the pool's background limit applies
                // mid-walk.
                return Math.Min(_maxLanes, _pool.MaxBackgroundConcurrency);
            }
            catch (Exception ex)
            {
                // Falls back to every worker; logged once per walk.
                if (Interlocked.Exchange(ref _loggedLimitFailure, 1) == 0)
                {
                    // Interlocked makes sure only one lane logs this, even when several fail at
                    // once.
                    AppLog.Warn("The worker pool's background limit couldn't be read; background OCR uses every worker", ex);
                }
                return _maxLanes;
            }
        }

        /// <summary>
        /// Takes the pending page with the smallest order, checks before recognitions. When there's
        /// none, or the walk is cancelled or over its lane limit, the lane gives its count up.
        /// </summary>
        private bool TryTake(out OcrPageKey key, out string path, out bool recognize)
        {
            int limit = LaneLimit();
            lock (_gate)
            {
                // _lanes includes this lane, so lanes over a lowered limit leave one at a time.
                // For example, 4 lanes and a new limit of 2: the first lane to take sees 4 and
                // leaves, the next sees 3 and leaves, and then 2 carry on.
                if (!_cancellation.IsCancellationRequested && _lanes <= limit)
                {
                    // All checks go before any recognition, so every page is sorted early and the
                    // recognitions run afterwards.
                    while (_toCheck.TryDequeue(out key, out long _))
                    {
                        if (_entries.TryGetValue(key, out Entry? entry) && entry.State == BackgroundPageState.Unknown && !entry.InFlight)
                        {
                            entry.InFlight = true;
                            path = entry.Path;
                            recognize = false;
                            return true;
                        }
                    }

                    while (_toRecognize.TryDequeue(out key, out long _))
                    {
                        if (_entries.TryGetValue(key, out Entry? entry) && entry.State == BackgroundPageState.NeedsOcr && !entry.InFlight)
                        {
                            entry.InFlight = true;
                            path = entry.Path;
                            recognize = true;
                            return true;
                        }
                    }
                }

                // The lane's count is given back here, under the same lock that decided there was
                // no work.
                _lanes--;
                key = default;
                path = "";
                recognize = false;
                return false;
            }
        }

        private async Task<BackgroundPageState> CheckAsync(OcrPageKey key, string path, CancellationToken token)
        {
            // Unless only OCR is used, a page with enough text-layer characters needs no OCR.
            if (_settings.Source != TextSource.OcrAll)
            {
                // The cache is keyed by source and page only; rotation doesn't change the text
                // layer.
                var countKey = (key.SourceId, key.SourcePageIndex);
                if (!_textLayerCounts.TryGetValue(countKey, out int chars))
                {
                    // Counted once by a background job and stored for later checks and exports.
                    chars = await _pool.CountTextLayerCharsAsync(key.SourceId, path, key.SourcePageIndex, JobPriority.Background, token).ConfigureAwait(false);
                    _textLayerCounts[countKey] = chars;
                }
                // The settings decide whether this many text-layer characters is enough.
                if (!_settings.NeedsOcr(chars))
                {
                    return BackgroundPageState.NoOcrNeeded;
                }
            }
            // A page whose words are already cached counts as ready.
            return _workers.IsOcrCached(Request(key, path), _settings) ? BackgroundPageState.Ready : BackgroundPageState.NeedsOcr;
        }

        private async Task<BackgroundPageState> RecognizeAsync(OcrPageKey key, string path, CancellationToken token)
        {
            OcrPageResult result = await _pool.RecognizeAsync(Request(key, path), _settings, JobPriority.Background, token).ConfigureAwait(false);
            // A failed result marks the page Failed. Enqueue never requeues Failed, so the walk
            // doesn't try that page again.
            return result.Failed ? BackgroundPageState.Failed : BackgroundPageState.Ready;
        }

        private void Record(OcrPageKey key, BackgroundPageState state)
        {
            lock (_gate)
            {
                // A result for a cancelled walk or a removed key is dropped, leaving the counters
                // as they are.
                if (_cancellation.IsCancellationRequested || !_entries.TryGetValue(key, out Entry? entry))
                {
                    return; // cancelled or removed since; this result is stale
                }
                // Cleared before comparing, so even a result that changes nothing frees the page
                // for a later take.
                entry.InFlight = false;
                if (entry.State == state)
                {
                    return;
                }
                Tally(entry.State, -1);
                entry.State = state;
                // The old state's count comes out before the new state's goes in, so the totals
                // always add up to the current entries.
                Tally(state, +1);
                // A page that now needs OCR is queued for recognition.
                Enqueue(key, entry);
            }
        }

        private void LogError(OcrPageKey key, string path, bool recognize, Exception ex)
        {
            // Interlocked because lanes fail at the same time. The warning at exactly the cap says
            // later ones are dropped, and the page number is shown counting from 1.
            int logged = Interlocked.Increment(ref _loggedErrors);
            if (logged > MaxLoggedErrors)
            {
                return;
            }
            string what = recognize ? "recognising" : "checking";
            AppLog.Warn(
                $"Background OCR failed {what} {Path.GetFileName(path)} page {key.SourcePageIndex + 1}{(logged == MaxLoggedErrors ? " (further failures of this walk aren't logged)" : "")}", ex);
        }

        /// <summary>
        /// The worker pool's request for one page: source, path, source page and rotation.
        /// </summary>
        private static OcrPageRequest Request(OcrPageKey key, string path) => new(key.SourceId, path, key.SourcePageIndex, key.QuarterTurns);
    }
}
