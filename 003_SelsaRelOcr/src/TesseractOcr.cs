/*
 * Recognizes the text of one PDF page per call. Recognize validates the settings into a model set,
 * then checks an optional result cache keyed by source stamp, page, rotation, models, resolution
 * and engine version, and otherwise falls through to RecognizeUncached. That path takes a slot
 * from a semaphore sized to MaxParallelism, borrows a pooled engine keyed by models path and
 * languages, renders the page to gray through OcrRasterizer and passes the pixels to the engine.
 * The lock _gate guards the idle pool, the live engine count and the trim flag, and a one-shot
 * timer discards engines left idle past IdleEngineTimeout.
 */
using System.Diagnostics;
using SelsaRel.Core.Export;
using SelsaRel.Pdf;

namespace SelsaRel.Ocr;

/// <summary>
/// <see cref="IPageOcr"/> over Tesseract, with pooled engines and an optional result cache.
/// </summary>
/// <remarks>
/// Engines are pooled by configuration (models path and languages). At most
/// <see cref="MaxParallelism"/> recognitions run at once, and idle engines are discarded
/// after <see cref="IdleEngineTimeout"/>. Dispose discards idle engines; engines returned
/// after disposal are disposed on return.
/// </remarks>
public sealed class TesseractOcr : IPageOcr, IDisposable
{
    /// <summary>Lowest supported resolution, in dots per inch.</summary>
    internal const int MinDpi = 150;

    /// <summary>Highest supported resolution, in dots per inch.</summary>
    internal const int MaxDpi = 600;

    /// <summary>The model family this product selects, and the cache-key component that names it.</summary>
    internal const string ModelSetName = "best";

    /// <summary>How long an idle engine waits to be reused before it is discarded.</summary>
    internal TimeSpan IdleEngineTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Upper bound for the engine-count setting (64).</summary>
    private const int MaxEnginesLimit = 64;

    /// <summary>
    /// Kept so OcrRasterizer can open sources through it; the constructor also hands it to the
    /// shared PageRenderer.
    /// </summary>
    private readonly PdfSourceCatalog _catalog;
    private readonly PageRenderer _renderer;
    private readonly TessdataLocator _locator;
    /// <summary>
    /// Null when no cache folder is configured, which turns off both the lookup and the store in
    /// Recognize.
    /// </summary>
    private readonly OcrResultCache? _cache;
    /// <summary>
    /// Bounds concurrent recognitions to MaxParallelism. Because each holder uses at most one
    /// engine, it also bounds how many engines are in use at once.
    /// </summary>
    private readonly SemaphoreSlim _slots;
    private readonly Timer _trimTimer;
    /// <summary>
    /// Guards _idle, _engineCount and _trimScheduled; engine creation and disposal always happen
    /// outside it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Idle engines per configuration. The most recently returned engine sits on top, so reuse is
    /// LIFO and the older engines are the ones that age out.
    /// </summary>
    private readonly Dictionary<EngineKey, Stack<TesseractEngine>> _idle = [];
    /// <summary>
    /// Counts both idle and in-use engines. Every engine that gets discarded must decrement it
    /// exactly once.
    /// </summary>
    private int _engineCount;
    /// <summary>
    /// True while a trim is pending on the one-shot timer, so only one expiry is ever scheduled at
    /// a time.
    /// </summary>
    private bool _trimScheduled;
    /// <summary>
    /// Volatile so Recognize can read it without the lock; AcquireEngine checks it again under the
    /// lock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Models laid next to the product (<c>tessdata</c> under the application directory).
    /// </summary>
    public static string DefaultTessdataRoot => Path.Combine(AppContext.BaseDirectory, "tessdata");

    /// <summary>Whether OCR can run in this process, and with which engine version.</summary>
    public static OcrAvailability Probe() => TesseractRuntime.Probe();

    /// <param name="catalog">Catalog owning the source handles (never disposed here).</param>
    /// <param name="options">Model locations and result caching.</param>
    public TesseractOcr(PdfSourceCatalog catalog, TesseractOptions options)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(options);
        // The models root is required, while the user root and cache folder may be absent.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.TessdataRoot, nameof(options));

        _catalog = catalog;
        _renderer = new PageRenderer(catalog);
        _locator = new TessdataLocator(options.TessdataRoot, options.UserTessdataRoot);
        _cache = string.IsNullOrWhiteSpace(options.CacheFolder) ? null : new OcrResultCache(options.CacheFolder);
        // A positive setting is capped at 64. Zero or negative uses processor count minus one,
        // clamped to 1..8, so 12 cores give 8 and 1 core gives 1.
        MaxParallelism = options.MaxEngines > 0
            ? Math.Min(options.MaxEngines, MaxEnginesLimit)
            : Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
        _slots = new SemaphoreSlim(MaxParallelism, MaxParallelism);
        // Created disarmed, with infinite due time and period, and armed only by
        // ScheduleTrimLocked. Passing this as state lets the lambda stay static.
        _trimTimer = new Timer(static state => ((TesseractOcr)state!).TrimIdleEngines(), this,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>The most recognitions that run in this process at once.</summary>
    public int MaxParallelism { get; }

    /// <summary>Engines created and not yet discarded (for tests).</summary>
    internal int LiveEngineCount
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _engineCount;
        }
    }

    /// <summary>The language identifiers installed in the models root.</summary>
    public IReadOnlyList<string> AvailableLanguages() => _locator.AvailableLanguages();

    /// <summary>The engine line of the footer disclosure: version, selection and resolution.</summary>
    public string Describe(OcrSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // When the runtime is unavailable the line reads "Tesseract (not available)" instead of
        // showing a version.
        var availability = Probe();
        return Describe(availability.IsAvailable ? availability.EngineVersion : null, settings);
    }

    /// <summary>
    /// The disclosure line for a build at <paramref name="engineVersion"/>.
    /// </summary>
    /// <remarks>
    /// The line names the engine and how it was used – Tesseract version, languages,
    /// model family, resolution.
    /// </remarks>
    internal static string Describe(string? engineVersion, OcrSettings settings)
    {
        string engine = engineVersion is null ? "Tesseract (not available)" : $"Tesseract {engineVersion}";
        // A selection that parses is rejoined with '+'; one that does not parse is shown verbatim,
        // so the line never fails on bad settings.
        string languages = TessdataLocator.TryParseLanguages(settings.Languages, out string[]? parsed, out _)
            ? string.Join('+', parsed!)
            : settings.Languages;
        return $"{engine} ({languages}, {ModelSetName}, {settings.Dpi} dpi)";
    }

    /// <summary>Whether the selected settings name models that exist at the models root.</summary>
    public string? CheckSettings(OcrSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // This text source needs neither the runtime nor the models.
        if (settings.Source is
            TextSource.TextLayerOnly)
        {
            return null;
        }
        // Runtime availability is checked before the models, so a missing runtime is reported in
        // preference to a bad selection.
        var availability = Probe();
        if (!availability.IsAvailable)
        {
            return availability.Error;
        }

        // Returns only the error; the resolved ModelSet is discarded here and resolved again in
        // Recognize.
        ResolveModels(_locator, settings, out string? error);
        return error;
    }

    /// <summary>Rasterizes the page and recognizes its text; blank pages skip the engine.</summary>
    public OcrPageResult Recognize(OcrPageRequest request, OcrSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(request.SourcePath, nameof(request));
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        // The version string is part of the cache key, so results from another engine version
        // never match.
        string engineVersion = TesseractRuntime.EnsureInitialized();

        string? notFound;
        // The same validation CheckSettings performs; a bad selection throws here instead of
        // producing a per-page note.
        var models = ResolveModels(_locator, settings, out notFound)
                     ?? throw new InvalidOperationException(notFound);
        // Rotation is normalized before it enters the cache key, so -1 and 3 quarter turns share
        // one entry.
        request = request with { QuarterTurns = OcrRasterizer.NormalizeQuarterTurns(request.QuarterTurns) };

        // Image-hash caching: a page already recognised with the same quarter-turn
        // rotation, selection, resolution and engine version reuses its result.
        string? cacheHash = null;
        var before = default(SourceStamp);
        // If the source stamp cannot be read, caching is skipped for this call, and before stays
        // at its default.
        if (_cache is not null && SourceStamp.TryRead(request.SourcePath, out before))
        {
            var key = OcrCacheKey.For(before, request.SourcePageIndex, request.QuarterTurns, models,
                settings.Dpi, engineVersion);
            cacheHash = OcrResultCache.ComputeHash(key);
            if (_cache.TryGet(cacheHash, out string? cachedText, out int cachedConfidence))
            {
                return new OcrPageResult(cachedText!, cachedConfidence, FromCache: true, Failure: null);
            }
        }

        // Reached on a cache miss, with caching off, or when the stamp is unreadable.
        var result = RecognizeUncached(request, settings.Dpi, models, cancellationToken);

        // Never cache a failure. Never cache when the source changed during the run,
        // because the key would describe bytes the run did not read.
        if (cacheHash is not null && !result.Failed
                                  && SourceStamp.TryRead(request.SourcePath, out var after)
                                  && after.Equals(before))
        {
            // cacheHash is set only when _cache was non-null, which makes the null-forgiving
            // access hold.
            _cache!.Store(cacheHash, result.Text, result.MeanConfidence);
        }

        return result;
    }

    /// <summary>
    /// Resolves the models the settings name, or a reason that is wrong for export.
    /// </summary>
    internal static ModelSet? ResolveModels(TessdataLocator locator, OcrSettings settings, out string? error)
    {
        // Language parsing runs first, so a bad language list is reported even when the resolution
        // is also out of range.
        if (!TessdataLocator.TryParseLanguages(settings.Languages, out string[]? languages, out error))
        {
            return null;
        }

        // The inclusive range is 150..600, so 150 and 600 pass and 149 fails.
        if (settings.Dpi is < MinDpi or > MaxDpi)
        {
            error = $"The OCR resolution must be between {MinDpi} and {MaxDpi} dpi " +
                    $"(it is {settings.Dpi}). 300 dpi is standard; 200-400 dpi is recommended.";
            return null;
        }

        // Made static with the locator passed in, so CheckSettings and Recognize share exactly the
        // same rules.
        return locator.Resolve(languages, out error);
    }

    /// <summary>Acquires an engine, recognises the rendered page and returns the engine.</summary>
    private OcrPageResult RecognizeUncached(
        OcrPageRequest request, int dpi, ModelSet models, CancellationToken cancellationToken)
    {
        // Runs outside the try block, so a cancelled wait throws without releasing a slot it never
        // took.
        _slots.Wait(cancellationToken);
        TesseractEngine? engine = null;
        try
        {
            // If acquisition throws, engine stays null and the finally block releases only the
            // slot.
            engine = AcquireEngine(models);

            GrayPage page;
            try
            {
                page = OcrRasterizer.Render(
                    catalog: _catalog,
                    renderer: _renderer,
                    request: request,
                    dpi: dpi,
                    engine: engine,
                    cancellationToken: cancellationToken);
            }
            catch (Exception ex) when (IsUnreadablePage(ex))
            {
                // Render failures that IsUnreadablePage accepts become a per-page note.
                // ObjectDisposedException derives from InvalidOperationException and is excluded
                // there, so it still propagates.
                return new OcrPageResult(string.Empty, 0, FromCache: false,
                    "The page could not be rendered for OCR: " + ex.Message);
            }

            // Blank pages skip the engine entirely and yield empty text with zero confidence and
            // no error.
            if (page.IsBlank)
            {
                return new OcrPageResult(string.Empty, 0, FromCache: false, Failure: null);
            }

            // Last cancellation check before the costly recognition call.
            cancellationToken.ThrowIfCancellationRequested();
            (string text, int confidence, bool unusable) = engine.Recognize(
                page.Pixels, page.Width, page.Height, page.Dpi, cancellationToken);
            if (unusable)
            {
                return new OcrPageResult(string.Empty, 0, FromCache: false,
                    "Tesseract could not recognise the page image.");
            }

            string normalized = OcrText.Normalize(text);
            // Empty text always reports 0 confidence, whatever the engine said; otherwise the
            // value is clamped to 0..100.
            int effective = normalized.Length == 0 ? 0 : Math.Clamp(confidence, 0, 100);
            return new OcrPageResult(normalized, effective, FromCache: false, Failure: null);
        }
        finally
        {
            if (engine is not null)
            {
                // The engine goes back before the slot is released, so a waiter that takes the
                // slot can usually reuse it.
                ReturnEngine(engine);
            }

            _slots.Release();
        }
    }

    /// <summary>A page that cannot be rasterized. Per-page problems must not abort the run –
    /// the page gets a note instead.</summary>
    private static bool IsUnreadablePage(Exception ex) =>
        ex is InvalidDataException or InvalidOperationException and not ObjectDisposedException;

    /// <summary>Reuses an engine of the right configuration or builds one.</summary>
    /// <remarks>
    /// When the engine budget is spent, an idle engine of any configuration is discarded
    /// to make room for the new one.
    /// </remarks>
    private TesseractEngine AcquireEngine(ModelSet models)
    {
        // Engines are interchangeable only within one models path and language set.
        var key = new EngineKey(models.DataPath, models.Languages);
        TesseractEngine? surplus = null;
        using (var _ = _gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_idle.TryGetValue(key, out var stack) && stack.TryPop(out var reused))
            {
                return reused;
            }

            // In-use engines never exceed MaxParallelism minus one here, because this caller holds
            // a slot without an engine. Reaching the limit therefore implies an idle engine exists
            // to evict, whose place the new engine takes without changing the count.
            if (_engineCount >= MaxParallelism)
            {
                surplus = TakeAnyIdleLocked();
            }

            if (surplus is null)
            {
                _engineCount++;
            }
        }

        // An evicted engine is disposed outside the lock so other callers are not blocked.
        surplus?.Dispose();
        try
        {
            return TesseractEngine.Create(key, models.NativeDataPath);
        }
        catch
        {
            using (var _ = _gate.EnterScope())
            {
                // One decrement is right on both paths: it undoes the increment, or it accounts
                // for the evicted surplus that is already disposed.
                _engineCount--;
            }
            throw;
        }
    }

    /// <summary>The first idle engine of any configuration, removed from the pool.</summary>
    private TesseractEngine? TakeAnyIdleLocked()
    {
        // Takes the first idle engine in dictionary enumeration order. Emptied stacks may stay in
        // _idle until the next trim removes them.
        foreach (var stack in _idle.Values)
        {
            if (stack.TryPop(out var engine))
            {
                return engine;
            }
        }

        return null;
    }

    /// <summary>Returns an engine to the pool, or discards it after disposal.</summary>
    private void ReturnEngine(TesseractEngine engine)
    {
        using (var _ = _gate.EnterScope())
        {
            if (!_disposed)
            {
                // TrimIdleEngines measures idle time from this stamp.
                engine.ReturnedTimestamp = Stopwatch.GetTimestamp();
                if (!_idle.TryGetValue(engine.Key, out var stack))
                {
                    _idle[engine.Key] = stack = new Stack<TesseractEngine>();
                }

                stack.Push(engine);
                // If a trim is already pending, this call does nothing; that trim will reschedule
                // for this engine's expiry.
                ScheduleTrimLocked(IdleEngineTimeout);
                return;
            }

            // After Dispose the engine is not pooled; its count is dropped here and it is disposed
            // outside the lock.
            _engineCount--;
        }

        engine.Dispose();
    }

    /// <summary>Schedules one idle-engine trim for the earliest pending expiry.</summary>
    private void ScheduleTrimLocked(TimeSpan due)
    {
        if (_trimScheduled)
        {
            return;
        }

        _trimScheduled = true;
        _trimTimer.Change(due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Discards idle engines past the timeout and schedules the next trim.</summary>
    private void TrimIdleEngines()
    {
        var discard = new List<TesseractEngine>();
        using (var _ = _gate.EnterScope())
        {
            // Cleared first because the timer is one-shot; rescheduling below depends on this flag
            // being false.
            _trimScheduled = false;
            if (_disposed)
            {
                return;
            }
            var timeout = IdleEngineTimeout;
            TimeSpan? nextDue = null;
            long now = Stopwatch.GetTimestamp();
            // Keys are copied because entries are removed or replaced while iterating.
            foreach (var key in _idle.Keys.ToList())
            {
                var keep = new List<TesseractEngine>();
                foreach (var engine in _idle[key])
                {
                    var idle = Stopwatch.GetElapsedTime(engine.ReturnedTimestamp, now);
                    // With a 30 s timeout, engines idle for 35 s and 10 s give: the first is
                    // discarded, the second is kept, and the next trim is due in 20 s.
                    if (idle >= timeout)
                    {
                        discard.Add(engine);
                        continue;
                    }

                    keep.Add(engine);
                    // Keeps the smallest remaining time across all kept engines, so the single
                    // pending trim fires for the earliest expiry.
                    nextDue = nextDue is { } current && current < timeout - idle
                        ? current
                        : timeout - idle;
                }

                if (keep.Count == 0)
                {
                    _idle.Remove(key);
                }
                else
                {
                    // Enumerating a Stack yields top-first, and the Stack constructor pushes in
                    // order, so reversing keeps the newest engine on top.
                    _idle[key] = new Stack<TesseractEngine>(keep.AsEnumerable().Reverse());
                }
            }

            // Decremented under the lock while the engines themselves are disposed afterwards, so
            // counts and pool stay consistent for concurrent callers.
            _engineCount -= discard.Count;
            // Nothing is rescheduled once the pool is empty; the next ReturnEngine arms the timer
            // again.
            if (nextDue is { } delay)
            {
                ScheduleTrimLocked(delay);
            }
        }
        foreach (var engine in discard)
        {
            engine.Dispose();
        }
    }

    /// <summary>Forbids new work and discards the idle engines.</summary>
    public void Dispose()
    {
        List<TesseractEngine> discard;
        using (var _ = _gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Only idle engines are collected here; engines still in use are disposed as they come
            // back through ReturnEngine.
            discard = _idle.Values.SelectMany(stack => stack).ToList();
            _idle.Clear();
            _engineCount -= discard.Count;
        }

        // A trim callback that still runs sees _disposed and returns without touching the pool.
        _trimTimer.Dispose();
        foreach (var engine in discard)
        {
            engine.Dispose();
        }
    }
}
