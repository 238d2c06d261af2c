/*
 * Wraps a lazily created pool of worker processes behind a lock-guarded pool task and status
 * fields, and hands callers either that pool or in-process replacements. ProbeAsync starts the
 * pool task on the thread pool; RunProbeAsync then asks the pool for its capabilities and records
 * them, any error and the worker count under _gate. Each record is tagged with a generation
 * number, so results from a replaced or disposed pool are dropped. ReadyPool, the OCR members, the
 * exporter and the status text are all derived from that recorded state, while CreatedPool lets
 * display members reach the pool before it answers. Worker-count changes recreate the pool, but
 * wait while an export-session lease is open. The stored settings, the power source and the CPU
 * layout decide the background-OCR effort pushed to the pool.
 */
using System.Globalization;
using System.IO;
using SelsaRel.Core.Export;
using SelsaRel.Core.Persistence;
using SelsaRel.Pdf;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>
/// The application's worker pool: several isolated SelsaRel.Worker processes that rasterise pages,
/// run OCR and write produced PDFs in parallel (see <see cref="WorkerPool"/>), with its resource
/// decisions tuned by the CPU layout that's read once. The pool is created lazily on a background
/// thread. Callers treat the pool as optional: until the probe has finished, or when a worker
/// process can't be started or OCR can't load there, every consumer falls back to in-process
/// execution, so exports are never blocked or broken.
/// </summary>
public sealed class WorkerPoolService : IDisposable
{
    /// <summary>
    /// Upper bound used by every clamp of a worker count here: the configured value, WorkersFor,
    /// SetWorkerProcesses and ComputeRecommendedWorkerCount.
    /// </summary>
    public const int MaxWorkerProcesses = 64;

    /// <summary>A generous upper bound for the probe, which includes starting every worker process.</summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Minimum time since the last probe finished before ProbeAsync(retryAfterFailure: true) throws
    /// that probe away and runs a new one. Repeated calls within this window get the finished probe
    /// back.
    /// </summary>
    private static readonly TimeSpan MinRetryInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The persisted settings root; every Set* method writes here and then raises SettingsChanged
    /// so the owner can store it.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Deferred so WorkerPool.RecommendedWorkerCount is only computed on first use; RunProbeAsync
    /// touches it before any worker process starts.
    /// </summary>
    private readonly Lazy<int> _recommendedWorkerCount;
    /// <summary>
    /// Guards the pool task, probe, capabilities, error, counts, generation, session and run
    /// counters, and the disposed flag. It is a Monitor lock, so re-entering it from a nested
    /// getter on the same thread is allowed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A separate lock only for pushing the background effort into a pool, so that call never holds
    /// _gate.
    /// </summary>
    private readonly object _effortGate = new();
    /// <summary>
    /// Lazy's default mode runs ReadTopology at most once. ReadTopology catches its own exceptions,
    /// so a layout that couldn't be read is cached as null rather than rethrown on every access.
    /// </summary>
    private readonly Lazy<CpuTopology?> _topology = new(ReadTopology);

    /// <summary>
    /// Written from the power-event handler and read by property getters on other threads, hence
    /// volatile rather than guarded by _gate.
    /// </summary>
    private volatile bool _onBattery;
    /// <summary>
    /// Set only after the PowerModeChanged subscription succeeded; Dispose unsubscribes only when
    /// it is true.
    /// </summary>
    private bool _watchingPower;

    // Guarded by _gate.
    private Task<WorkerPool?>? _pool;
    /// <summary>
    /// The probe task for the current generation. Null means the next ProbeAsync starts a new one;
    /// a non-null task, finished or not, is returned as is.
    /// </summary>
    private Task? _probe;
    /// <summary>
    /// Stamped when a probe's results are recorded; compared against MinRetryInterval before a
    /// retry.
    /// </summary>
    private DateTime _probeFinishedUtc;
    /// <summary>
    /// Non-null only after a probe of the current generation got an answer. ReadyPool requires it,
    /// and OcrState reads Ready from its TesseractVersion.
    /// </summary>
    private WorkerCapabilities? _capabilities;
    /// <summary>
    /// The reason the last probe or pool creation of this generation failed; cleared whenever
    /// capabilities arrive or the pool is recreated.
    /// </summary>
    private string? _workerError;

    // The number of workers actually running right now (0 until the first pool has been created).
    private int _workerCount;
    /// <summary>
    /// Incremented by RecreatePool and Dispose. CreatePool and RunProbeAsync capture it at start
    /// and discard their results when it has moved on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The count of open BeginExportSession leases; while above zero a worker-count change only
    /// sets _recreatePending.
    /// </summary>
    private int _exportSessions;
    /// <summary>
    /// The count of open BeginExportRun leases; the transitions from 0 to 1 and from 1 to 0 replace
    /// and complete _exportIdle.
    /// </summary>
    private int _exportRuns;
    /// <summary>
    /// Set by SetWorkerProcesses during an export session; EndExportSession recreates the pool when
    /// the last session closes with this set, and RecreatePool clears it.
    /// </summary>
    private bool _recreatePending;
    /// <summary>
    /// Once true, ProbeAsync, RecreatePool and the power handler return early and Dispose does
    /// nothing further.
    /// </summary>
    private bool _disposed;

    // The engine of the last export this service created an exporter for — what the Export tab
    // reports on the dialog that completes. Created on the export's own thread.
    private volatile ExportEngine? _lastExportEngine;

    // Published by the application after the cache service exists (see AttachBackgroundOcr). Nothing
    // consults it before an export, so OCR does not have to load to answer a click.
    private BackgroundOcrService? _backgroundOcr;

    // Why a logged worker call failed, so the share panel does not write the same warning 30 times a
    // second. Logged once per service.
    private int _loggedCallFailure;

    // Assigned once, by the public constructor.
    private readonly LatestWishApplier<ExportProfile> _exportProfile;
    /// <summary>
    /// Written by the profile applier's callback with ApplyExportProfile's result and read back by
    /// SetExportProfile; volatile because the callback may run on another thread.
    /// </summary>
    private volatile bool _exportProfileApplied;

    /// <summary>
    /// Starts already completed, so WhenNoExportRunningAsync finishes at once before any export run
    /// has begun.
    /// </summary>
    private TaskCompletionSource _exportIdle = CompletedSignal();

    /// <summary>Counts the OCR work of the current export run; reset when a run begins.</summary>
    public OcrMeter ExportMeter { get; } = new OcrMeter();

    /// <summary>The default per-user data folder for installed OCR languages; also passed to the pool.</summary>
    public static string UserTessdataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelsaRel", "tessdata");

    /// <summary>The shared OCR cache folder, stored per user next to the traineddata folder.</summary>
    public static string CacheFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelsaRel", "ocr-cache");

    /// <summary>The folder user-installed OCR languages are read from.</summary>
    public static string UserLanguagesFolder => UserTessdataFolder;

    /// <summary>
    /// Supplies a project's open password by its source id — the worker receives passwords per job
    /// (never as a command-line argument), so opening an encrypted source works with workers, too.
    /// The provider may return null (no password).
    /// </summary>
    public Func<int, string?>? PasswordForSource { get; set; }

    /// <summary>The pool notified that a worker job failed and whose fallback then decides what the export reports.</summary>
    public event EventHandler<WorkerFailure>? Failed;

    /// <summary>The pool retrying a job whose first attempt was unusable, in case that fixes it.</summary>
    public event EventHandler<WorkerFailure>? Retrying;

    /// <summary>Windows resumed from standby; an open project may still need reopening.</summary>
    public event EventHandler? SystemResumed;

    /// <summary>
    /// Raised after a probe records its result and after RecreatePool detaches the old pool, always
    /// through RaiseStateChanged so a throwing subscriber is only logged.
    /// </summary>
    public event EventHandler? StateChanged;
    /// <summary>
    /// Raised by RecreatePool after the old pool task has been detached and before it is disposed,
    /// outside _gate.
    /// </summary>
    public event EventHandler? PoolReplacing;

    /// <summary>The settings changed (worker count, background OCR); the owner persists them.</summary>
    public event EventHandler? SettingsChanged;

    /// <summary>Fires when Windows switches between mains and battery power.</summary>
    public event EventHandler? PowerSourceChanged;

    /// <summary>Whether this machine is a shared desktop.</summary>
    public bool IsMultiSessionHost { get; }

    /// <summary>Creates the service at the application's startup: reads the configured settings and starts watching the power state.</summary>
    public WorkerPoolService(AppSettings settings, bool multiSessionHost = false)
    {
        // A null settings root is rejected here, because every facade property dereferences it
        // without checking.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        IsMultiSessionHost = multiSessionHost;
        // The multi-session flag is captured by the lambda, so the recommendation is computed for
        // the same host type the service was created for.
        _recommendedWorkerCount = new Lazy<int>(() => ComputeRecommendedWorkerCount(multiSessionHost));
        // Starts with FullSpeed as the current wish; the callback stores whether applying
        // reached a pool, which SetExportProfile returns.
        _exportProfile = new LatestWishApplier<ExportProfile>(
            ExportProfile.FullSpeed,
            profile => _exportProfileApplied = ApplyExportProfile(profile));
        // Subscribes to a static system event, so the service stays reachable from it until
        // Dispose unsubscribes.
        WatchPowerSource();
    }

    /// <summary>What background OCR is set to; while the machine runs on battery <see cref="EffectiveBackgroundOcrEffort"/> is capped instead.</summary>
    public BackgroundOcrEffort BackgroundOcrEffort => ClampEffort(_settings.BackgroundOcrEffort);

    /// <summary>Whether background OCR is on at all — also on battery, only at a lower effort.</summary>
    public bool IsBackgroundOcrOn => BackgroundOcrEffort != BackgroundOcrEffort.Off;

    /// <summary>Whether Windows currently reports battery (not mains) power.</summary>
    public bool IsOnBattery => _onBattery;

    /// <summary>The effort background OCR actually uses right now: the chosen one, except that on battery it never runs at more than <see cref="BackgroundOcrEffort.Low"/>.</summary>
    public BackgroundOcrEffort EffectiveBackgroundOcrEffort => Effective(BackgroundOcrEffort, _onBattery);

    /// <summary>What Settings shows next to (and over) the background-OCR choice; empty when nothing is being hidden.</summary>
    public string BackgroundEffortLabel => IsBackgroundOcrOn
        ? EffectiveBackgroundOcrEffort + (_onBattery ? " on battery" : "")
        : "";

    /// <summary>The configured "Worker processes" value, clamped to <see cref="MaxWorkerProcesses"/>: 0 means "automatic".</summary>
    public int ConfiguredWorkerCount => Math.Clamp(_settings.WorkerProcesses, 0, MaxWorkerProcesses);

    /// <summary>The automatic worker count (<see cref="WorkerPool.RecommendedWorkerCount"/>, capped at <see cref="MaxWorkerProcesses"/>). This is what "0 = automatic" resolves to.</summary>
    public int RecommendedWorkerCount => _recommendedWorkerCount.Value;

    /// <summary>Resolves the stored configured worker count to an effective one: 0 = automatic (<see cref="RecommendedWorkerCount"/>) and an explicit count is capped at <see cref="MaxWorkerProcesses"/>. Used when describing the Exporter status (<see cref="ExpectedWorkerCount"/>) and the background limit.</summary>
    public int WorkersFor(int configured) =>
        configured <= 0 ? RecommendedWorkerCount : Math.Min(configured, MaxWorkerProcesses);

    /// <summary>The CPU layout the pool's resource decisions are taken from (null only when the layout couldn't be read).</summary>
    public CpuTopology? Topology => _topology.Value;

    /// <summary>The root this service edits, exposed for tests in this project. Application code must
    /// use the facade properties below so per-PC overrides stay centralized.</summary>
    internal AppSettings Settings => _settings;

    /// <summary>Whether normal production completions start their remaining work in the background.</summary>
    public bool StartsExportsInBackground => _settings.StartsExportsInBackground(IsMultiSessionHost);

    /// <summary>Whether Windows is prevented from sleeping while exports and finalisation work run.</summary>
    public bool KeepAwakeDuringExport => _settings.KeepAwakeDuringExport;

    /// <summary>Remembers an explicit foreground/background choice on this PC.</summary>
    public void SetExportInBackground(bool value)
    {
        // Setting the same value is a no-op: nothing is logged and SettingsChanged is not raised,
        // so the owner doesn't rewrite unchanged settings.
        if (_settings.ExportInBackground == value)
        {
            return;
        }

        _settings.ExportInBackground = value;
        AppLog.Info($"Exports start {(value ? "in the background" : "at full speed")} on this computer");
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Remembers the explicit anti-sleep choice for production and final merge work on this PC.</summary>
    public void SetKeepAwakeDuringExport(bool value)
    {
        // Same early return as SetExportInBackground: an unchanged value produces no log line and
        // no SettingsChanged.
        if (_settings.KeepAwakeDuringExport == value)
        {
            return;
        }

        _settings.KeepAwakeDuringExport = value;
        AppLog.Info(value ? "Exports keep the computer awake" : "Exports let the computer sleep");
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>How many workers may run under background OCR on this machine: <see cref="CpuTopology.BackgroundExportConcurrency"/>, capped at the pool's size. Null until the layout is known.</summary>
    public int? BackgroundExportLimitFor(int workers)
    {
        // Without a known CPU layout no limit can be given, so callers get null and describe the
        // limit without core counts.
        var topology = Topology;
        if (topology is null)
        {
            return null;
        }

        try
        {
            // The concurrency is kept between 1 and the pool size; for example a concurrency of 6
            // with 4 workers gives 4, and 0 workers still gives 1 because of Math.Max(1, workers).
            return Math.Clamp(topology.BackgroundExportConcurrency, 1, Math.Max(1, workers));
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(CpuTopology.BackgroundExportConcurrency), ex);
            return null;
        }
    }

    /// <summary>What the worker pool is configured as ("Exporter") — see <see cref="WorkerPool.ExportProfile"/>. FullSpeed until the pool exists.</summary>
    public ExportProfile ExportProfile
    {
        get
        {
            // Reads CreatedPool rather than ReadyPool, so the profile of a pool that exists but
            // hasn't answered the probe is reported too.
            var pool = CreatedPool;
            if (pool is null)
            {
                return ExportProfile.FullSpeed;
            }

            try
            {
                return pool.ExportProfile;
            }
            catch (Exception ex)
            {
                LogCallFailure(nameof(WorkerPool.ExportProfile), ex);
                return ExportProfile.FullSpeed;
            }
        }
    }

    /// <summary>Applies the "Exporter" setting: remembered, and applied to the pool right away when it exists. Returns whether it was applied now.</summary>
    public bool SetExportProfile(ExportProfile profile)
    {
        // Returns the flag the apply callback last stored, so false means the wish is only
        // remembered and no pool took it.
        _exportProfile.Set(profile);
        return _exportProfileApplied;
    }

    /// <summary>Applies the "Exporter" setting without making the calling thread start the worker
    /// pool. If it has not been created yet, the newest requested profile is recorded
    /// (<see cref="SetExportProfile"/>).</summary>
    public void RequestExportProfile(ExportProfile profile)
    {
        // Only records the wish; unlike SetExportProfile it reports nothing back to the caller.
        _exportProfile.Request(profile);
    }

    /// <summary>
    /// Runs as the applier's callback. It returns true only when an already-created pool accepted
    /// the profile, and never creates a pool itself.
    /// </summary>
    private bool ApplyExportProfile(ExportProfile profile)
    {
        var pool = CreatedPool;
        if (pool is null)
        {
            return false;
        }

        try
        {
            pool.ExportProfile = profile;
            return true;
        }
        catch (ObjectDisposedException)
        {
            // A pool disposed between CreatedPool and the assignment just reports not applied,
            // without a log line.
            return false;
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(WorkerPool.ExportProfile), ex);
            return false;
        }
    }

    /// <summary>
    /// Takes the current background-OCR state of every source — the numbers the Export window keeps in
    /// its "Source review" panel. Null when no background OCR service is attached or the counts can't be read right now.
    /// </summary>
    /// <remarks>
    /// Never creates the pool: nothing consults background OCR before an export, so asking how it is
    /// coping must not be what spends the minute starting worker processes.
    /// </remarks>
    public BackgroundOcrStates? SnapshotBackgroundOcrStates(SelsaRel.Core.Editing.ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Volatile.Read pairs with the Volatile.Write in AttachBackgroundOcr, which may run on a
        // different thread.
        var service = Volatile.Read(ref _backgroundOcr);
        if (service is null)
        {
            return null;
        }

        try
        {
            // Any exception from the snapshot becomes null here, so the Export window's panel
            // shows no counts instead of failing.
            return service.SnapshotStates(session);
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(BackgroundOcrService.SnapshotStates), ex);
            return null;
        }
    }

    /// <summary>Lets the service read background-OCR progress once the cache service it serves exists (the application creates both, and the cache service cannot exist first).</summary>
    internal void AttachBackgroundOcr(BackgroundOcrService service)
    {
        Volatile.Write(ref _backgroundOcr, service);
    }

    /// <summary>Whether an export session currently holds the service (counted per open export dialog, so a second dialog doesn't close alongside the first).</summary>
    public bool IsExportSessionOpen
    {
        get
        {
            lock (_gate)
            {
                return _exportSessions > 0;
            }
        }
    }

    /// <summary>
    /// Sets whether, and how much, background OCR runs between exports. Remembered across sessions;
    /// applied to the pool right away when it exists.
    /// </summary>
    public void SetBackgroundOcrEffort(BackgroundOcrEffort effort)
    {
        // Out-of-range enum values are clamped into Off..Full before the comparison, so a stored
        // value and a new one both mean the same effort.
        effort = ClampEffort(effort);
        if (BackgroundOcrEffort == effort)
        {
            return;
        }

        _settings.BackgroundOcrEffort = effort;
        // The battery note is logged because EffectiveBackgroundOcrEffort caps anything above Low
        // while on battery, even though the full choice is stored.
        AppLog.Info($"Background OCR effort set to {effort}"
            + (_onBattery && effort > BackgroundOcrEffort.Low ? " (Low while on battery)" : ""));
        // Pushes the effective effort only into a pool that already exists; a pool created later
        // picks it up in CreatePool.
        ApplyBackgroundEffort();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets the configured worker-process count — <c>0</c> for automatic — and, when a pool exists
    /// and no export is using it, recreates the pool right away; otherwise the change waits for the
    /// export session to end, and the result is <see cref="WorkerCountChange.AfterExport"/>.
    /// Remembered across sessions.
    /// </summary>
    public WorkerCountChange SetWorkerProcesses(int count)
    {
        // Clamps first, so -5 becomes 0 (automatic) and 100 becomes 64; the comparison then uses
        // the clamped value.
        count = Math.Clamp(count, 0, MaxWorkerProcesses);
        if (count == ConfiguredWorkerCount)
        {
            return WorkerCountChange.Unchanged;
        }

        _settings.WorkerProcesses = count;
        AppLog.Info("Worker processes set to "
            + (count == 0 ? $"automatic ({RecommendedWorkerCount})" : count.ToString(CultureInfo.InvariantCulture)));
        SettingsChanged?.Invoke(this, EventArgs.Empty);

        // The size a new pool would have. For example, automatic with a recommendation of 8 while
        // 8 workers run leaves the pool as it is even though the stored setting changed from 8 to
        // 0.
        var target = count == 0 ? RecommendedWorkerCount : count;
        lock (_gate)
        {
            // A pool whose probe hasn't finished has _workerCount 0, so it does not match any
            // target and gets recreated.
            if (_pool is null || (_workerCount > 0 && _workerCount == target))
            {
                return WorkerCountChange.AppliedNow; // No pool yet, or the running one already has that size.
            }

            // An open export session defers recreation; the flag is consumed by EndExportSession
            // when the last session closes.
            if (_exportSessions > 0)
            {
                _recreatePending = true;
                return WorkerCountChange.AfterExport;
            }
        }

        // Called outside _gate because RecreatePool takes the lock itself, raises events and
        // starts a new probe.
        RecreatePool();
        return WorkerCountChange.AppliedNow;
    }

    /// <summary>The worker's reported capabilities (engine, version, languages), or null while it hasn't answered.</summary>
    public WorkerCapabilities? Capabilities
    {
        get
        {
            lock (_gate)
            {
                return _capabilities;
            }
        }
    }

    /// <summary>Why the pool couldn't produce a healthy worker (null when it works, or before the probe finished).</summary>
    public string? WorkerError
    {
        get
        {
            lock (_gate)
            {
                return _workerError;
            }
        }
    }

    /// <summary>The number of workers running right now; 0 until the pool has been created (on its first use).</summary>
    public int WorkerCount
    {
        get
        {
            lock (_gate)
            {
                return _workerCount;
            }
        }
    }

    /// <summary>Whether OCR is currently describable as ready (in a worker process).</summary>
    public OcrEngineState OcrState
    {
        get
        {
            lock (_gate)
            {
                // Capabilities without a Tesseract version mean the workers answered but OCR
                // didn't load in them, which counts as unavailable.
                if (_capabilities is not null)
                {
                    return _capabilities.TesseractVersion is null
                        ? OcrEngineState.Unavailable
                        : OcrEngineState.Ready;
                }

                // No answer and no error means the probe is still running; an error without
                // capabilities means the workers never answered.
                return _workerError is null ? OcrEngineState.Checking : OcrEngineState.Unavailable;
            }
        }
    }

    /// <summary>The Tesseract version, if the worker reported one.</summary>
    public string? EngineVersion => Capabilities?.TesseractVersion;

    /// <summary>A short, settings-panel-shaped description of whether OCR is working.</summary>
    public string StatusText
    {
        get
        {
            lock (_gate)
            {
                // Before capabilities arrive the text shows either startup or the recorded error,
                // matching the Checking and Unavailable branches of OcrState.
                if (_capabilities is null)
                {
                    return _workerError is null
                        ? "Starting the worker processes…"
                        : "Worker processes couldn't start: " + _workerError;
                }

                var version = _capabilities.TesseractVersion;
                // With a version the line ends in the running worker count, e.g. "… · 4 workers".
                // Without one it shows the worker's own OCR error, or a generic sentence when that
                // error is blank.
                return version is not null
                    ? "Tesseract " + version + " · best model · " + DescribeWorkers(_workerCount)
                    : "OCR is unavailable: " + (string.IsNullOrWhiteSpace(_capabilities.OcrError)
                        ? "the OCR engine could not be loaded in the worker processes."
                        : _capabilities.OcrError);
            }
        }
    }

    /// <summary>The languages the worker selection may use — every language data file the OCR engine reported, plus those in <see cref="UserLanguagesFolder"/>; empty while OCR isn't ready.</summary>
    public IReadOnlyList<string> AvailableLanguages
    {
        get
        {
            var capabilities = Capabilities;
            // No languages are offered until OCR is ready, even if traineddata files already sit
            // in the user folder.
            if (capabilities?.TesseractVersion is null)
            {
                return Array.Empty<string>();
            }

            // Ordinal and sorted, so a language reported by the worker and also found as a file in
            // the user folder appears once, e.g. "eng" from both sources.
            var languages = new SortedSet<string>(capabilities.Languages, StringComparer.Ordinal);

            // Traineddata installed in the user folder joins the selection at once; the worker only
            // reports what it found when it started.
            try
            {
                // The folder is enumerated on every call, so a file installed after the workers
                // started is offered at once.
                if (Directory.Exists(UserLanguagesFolder))
                {
                    foreach (var file in Directory.EnumerateFiles(UserLanguagesFolder, "*.traineddata"))
                    {
                        languages.Add(Path.GetFileNameWithoutExtension(file));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable user folder still leaves the worker's reported languages in the
                // result.
                LogCallFailure(nameof(AvailableLanguages), ex);
            }

            // Copied into a list so callers don't hold the set.
            return languages.ToList();
        }
    }

    /// <summary>The engine the last export used — what the Export window puts in its Engine field.</summary>
    public ExportEngine? LastExportEngine => _lastExportEngine;

    /// <summary>The worker count as shown to people ("3 workers"); one worker reads "1 worker".</summary>
    public static string DescribeWorkers(int count) =>
        count.ToString("N0", CultureInfo.CurrentCulture) + (count == 1 ? " worker" : " workers");

    /// <summary>How many worker processes a <b>background</b> OCR pass may keep busy, on this machine. Null until the CPU layout is known. Zero means background OCR is off.</summary>
    public int? BackgroundWorkersFor(BackgroundOcrEffort effort, int workers)
    {
        // Off answers 0 without needing the CPU layout.
        if (effort == BackgroundOcrEffort.Off)
        {
            return 0;
        }

        var topology = Topology;
        if (topology is null)
        {
            return null;
        }

        try
        {
            // The layout's concurrency for the pool's version of the effort is kept within
            // 1..workers; for example a concurrency of 4 with 2 workers gives 2.
            return Math.Clamp(topology.BackgroundConcurrency(ToPoolEffort(effort)), 1, Math.Max(1, workers));
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(CpuTopology.BackgroundConcurrency), ex);
            return null;
        }
    }

    /// <summary>How many workers a background pass may keep busy right now: the ceiling the ready pool <b>enforces</b>, so Settings describes what the next pass will really do. Falls back to the plain ceiling while no ready pool exists.</summary>
    public int? BackgroundWorkerLimit
    {
        get
        {
            // Uses the effective effort, so on battery a Full choice is measured as Low.
            var effort = EffectiveBackgroundOcrEffort;
            if (effort == BackgroundOcrEffort.Off)
            {
                return 0;
            }

            // Only a pool that answered the probe is asked; a created but silent pool falls
            // through to the computed ceiling.
            var pool = ReadyPool;
            if (pool is not null)
            {
                try
                {
                    return pool.MaxBackgroundConcurrency;
                }
                catch (Exception ex)
                {
                    LogCallFailure(nameof(WorkerPool.MaxBackgroundConcurrency), ex);
                }
            }

            // Falls back to the ceiling for the configured count, resolved through WorkersFor, so
            // 0 becomes the recommended count.
            return BackgroundWorkersFor(effort, WorkersFor(ConfiguredWorkerCount));
        }
    }

    /// <summary>The background-OCR choice with the cores it busies on this machine — "Low — up to 4 of 12 efficiency cores; performance cores stay free"; "Off" explains what happens instead. On an ordinary CPU: "Low — 1 core, idle priority".</summary>
    public string DescribeBackgroundEffort(BackgroundOcrEffort effort, int workers)
    {
        // The effort is clamped first, so the returned label always starts with one of the four
        // effort names.
        effort = ClampEffort(effort);
        var name = effort.ToString();
        if (effort == BackgroundOcrEffort.Off)
        {
            return name + " — scanned pages are recognised during the export instead";
        }

        var topology = Topology;
        // The `is not { } concurrency` pattern both rejects null and binds the limit for the
        // branches below.
        if (topology is null || BackgroundWorkersFor(effort, workers) is not { } concurrency)
        {
            // The layout isn't known: the fraction of all cores is the best this can say.
            var share = effort switch
            {
                BackgroundOcrEffort.Low => "one core",
                BackgroundOcrEffort.Medium => "half the cores",
                _ => "all cores but two",
            };
            // For example a Medium choice without a layout reads "Medium — half the cores, idle
            // priority".
            return name + " — " + share + ", idle priority";
        }

        // On a hybrid CPU only efficiency cores are counted. With a concurrency of 4 and 12
        // efficiency cores the label is "Low — up to 4 of 12 efficiency cores; performance cores
        // stay free", and a concurrency of 12 or more reads "all 12 efficiency cores".
        if (topology.IsHybrid)
        {
            var efficiencyCores = topology.EfficiencyCores;
            var count = concurrency == 1
                ? "1 efficiency core"
                : concurrency >= efficiencyCores
                    ? "all " + N(efficiencyCores) + " efficiency cores"
                    : $"up to {N(concurrency)} of {N(efficiencyCores)} efficiency cores";
            return name + " — " + count + "; performance cores stay free";
        }

        // On a non-hybrid CPU the count is against physical cores, e.g. "Medium — up to 6 of 12
        // cores, idle priority".
        return concurrency == 1
            ? name + " — 1 core, idle priority"
            : $"{name} — up to {N(concurrency)} of {N(topology.PhysicalCores)} cores, idle priority";
    }

    /// <summary>The foreground worker count as the Export window puts it — "12 workers (all cores)" on a machine with 12 cores; bare when the layout isn't known.</summary>
    public string DescribeExportWorkers(int workers)
    {
        // For example 8 workers on 12 physical cores reads "8 workers (8 of 12 cores)", 12 or more
        // reads "12 workers (all cores)", and an unknown layout or zero cores leaves just "8
        // workers".
        var text = DescribeWorkers(workers);
        var topology = Topology;
        return topology is { PhysicalCores: > 0 }
            ? workers < topology.PhysicalCores
                ? $"{text} ({N(workers)} of {N(topology.PhysicalCores)} cores)"
                : text + " (all cores)"
            : text;
    }

    /// <summary>A one-line private log description of the CPU layout; null when it couldn't be read.</summary>
    public string? DescribeCpu()
    {
        // Any exception from the layout's description is reduced to null, so callers omit the CPU
        // line from the log.
        var topology = Topology;
        if (topology is null)
        {
            return null;
        }

        try
        {
            return topology.Describe();
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(CpuTopology.Describe), ex);
            return null;
        }
    }

    /// <summary>
    /// Culture-aware grouping for counts shown to people, unlike the invariant formatting used in
    /// log text.
    /// </summary>
    private static string N(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>Maps the settings' background-OCR effort to the pool's.</summary>
    public static BackgroundEffort ToPoolEffort(BackgroundOcrEffort effort) => effort switch
    {
        BackgroundOcrEffort.Off => BackgroundEffort.Off,
        BackgroundOcrEffort.Low => BackgroundEffort.Low,
        BackgroundOcrEffort.Full => BackgroundEffort.Max,
        _ => BackgroundEffort.Medium,
    };

    /// <summary>
    /// Starts (or continues starting) the pool in the background and asks the worker for its capabilities, so
    /// <see cref="OcrState"/> resolves to ready or unavailable. Safe to call again once the probe finished — it
    /// re-checks nothing unless the worker never answered (and <paramref name="retryAfterFailure"/> is set),
    /// in which case the probe runs again; a faulted or empty pool task (the pool itself couldn't be created)
    /// is recreated for it. The first call creates the pool and waits for its worker process.
    /// </summary>
    public Task ProbeAsync(bool retryAfterFailure = false)
    {
        // Both values are captured under _gate and handed to the probe, so it works against the
        // pool and generation current at this moment.
        int generation;
        Task<WorkerPool?> poolTask;

        lock (_gate)
        {
            // After Dispose nothing is started; callers awaiting the result get a completed task
            // and then read an empty state.
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            // A retry needs all three conditions: a finished probe, no Tesseract version, and more
            // than MinRetryInterval since it finished. For example a probe finished at T is kept
            // for a retry at T+2s and discarded at T+5s.
            if (retryAfterFailure && _probe is { IsCompleted: true }
                && _capabilities?.TesseractVersion is null
                && DateTime.UtcNow - _probeFinishedUtc > MinRetryInterval)
            {
                // A pool whose creation faulted never had a usable worker at all, so it is created
                // again; a pool that exists is probed again as it is.
                if (_pool is { IsCompleted: true } stalePool && !(stalePool.IsCompletedSuccessfully && stalePool.Result is not null))
                {
                    // Only a pool task that threw, or that completed with null, is dropped; a live
                    // pool is probed again without restarting its workers.
                    _pool = null;
                }

                // Clearing the probe is what makes the code below start a fresh one.
                _probe = null;
            }

            // Concurrent callers share one probe task, whether it is running or finished.
            if (_probe is not null)
            {
                return _probe;
            }

            generation = _generation;
            // Creates the pool task if none exists; the probe awaits it off the lock.
            poolTask = GetPoolLocked();
            // Task.Run keeps the pool creation and handshake off the caller's thread, including
            // the UI thread.
            return _probe = Task.Run(() => RunProbeAsync(generation, poolTask));
        }
    }

    /// <summary>The worker pool, or null until the last probe got an answer from the worker — callers that don't get one fall back to in-process work. See <see cref="CreatedPool"/> for the already-created (but not necessarily answered) one the status display reads.</summary>
    public WorkerPool? ReadyPool
    {
        get
        {
            lock (_gate)
            {
                // Both conditions are read under one lock: capabilities from this generation's
                // probe and a pool task that completed successfully. A null result from a failed
                // creation still yields null.
                return _capabilities is not null && _pool is { IsCompletedSuccessfully: true } completed
                    ? completed.Result
                    : null;
            }
        }
    }

    /// <summary>The worker pool if it has already been created — even before its worker has answered the probe, so the panel can show the pool waiting for its first worker. Null until the pool's first use, and after a faulted pool-creation attempt.</summary>
    private WorkerPool? CreatedPool
    {
        get
        {
            lock (_gate)
            {
                // Ignores whether the probe answered; a running, thrown or null-result creation
                // gives null.
                return _pool is { IsCompletedSuccessfully: true } completed ? completed.Result : null;
            }
        }
    }

    /// <summary>A snapshot of the pool's progress for the status display; null until the pool has been created (see <see cref="CreatedPool"/>).</summary>
    public WorkerPoolStats? PoolStats
    {
        get
        {
            // Like the other pool wrappers below, a throwing pool call is logged once and turned
            // into an empty answer, because the status panel polls these.
            var pool = CreatedPool;
            if (pool is null)
            {
                return null;
            }

            try
            {
                return pool.Stats;
            }
            catch (Exception ex)
            {
                LogCallFailure(nameof(WorkerPool.Stats), ex);
                return null;
            }
        }
    }

    /// <summary>The number of workers of the created pool; before it exists, the configured count resolved with <see cref="WorkersFor"/>, so the status text doesn't have to wait for the pool to show the right number.</summary>
    public int ExpectedWorkerCount
    {
        get
        {
            // Once the pool exists its own count wins; before that, or if the call throws, the
            // configured count resolved through WorkersFor is shown.
            var pool = CreatedPool;
            if (pool is not null)
            {
                try
                {
                    return pool.WorkerCount;
                }
                catch (Exception ex)
                {
                    LogCallFailure(nameof(WorkerPool.WorkerCount), ex);
                }
            }

            return WorkersFor(ConfiguredWorkerCount);
        }
    }

    /// <summary>A description of the pool's startup progress from <see cref="PoolStats"/>, or null while no pool exists yet (see <see cref="CreatedPool"/>) — the status panel shows a sensible default for that state instead.</summary>
    public string? StartupText
    {
        get
        {
            // The first check holds _gate; ExpectedWorkerCount takes the same lock again, which
            // the Monitor allows on the same thread.
            lock (_gate)
            {
                // A pool whose task hasn't completed yet is still starting its first worker — treat it
                // exactly like stats that haven't reported anything yet.
                if (_pool is { IsCompleted: false })
                {
                    return WorkerStartupText.Describe(null, ExpectedWorkerCount);
                }
            }

            var stats = PoolStats;
            return stats is null ? null : WorkerStartupText.Describe(stats, ExpectedWorkerCount);
        }
    }

    /// <summary>What each worker process is doing right now, for the share panel's activity list; empty until the pool exists.</summary>
    public IReadOnlyList<WorkerActivity> GetActivity()
    {
        // Returns an empty list instead of null, so the activity list can bind directly.
        var pool = CreatedPool;
        if (pool is null)
        {
            return [];
        }

        try
        {
            return pool.GetActivity();
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(WorkerPool.GetActivity), ex);
            return [];
        }
    }

    /// <summary>How long one kind of worker job has taken across this session (see
    /// <see cref="WorkerPool.GetJobTimings"/>); null until the pool exists.</summary>
    public JobTimings? GetJobTimings(WorkerJobKind kind)
    {
        // Returns null rather than empty timings, so callers can tell no pool from a pool with no
        // jobs of that kind yet.
        var pool = CreatedPool;
        if (pool is null)
        {
            return null;
        }

        try
        {
            return pool.GetJobTimings(kind);
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(WorkerPool.GetJobTimings), ex);
            return null;
        }
    }

    /// <summary>Each worker process's resource use, for the share panel's per-process rows; one sampling pass per call — call it once per refresh. Empty until the pool exists.</summary>
    public IReadOnlyList<WorkerResources> SampleResources()
    {
        // Each call samples every worker process once, so polling it faster than the panel
        // refreshes multiplies that work.
        var pool = CreatedPool;
        if (pool is null)
        {
            return [];
        }

        try
        {
            return pool.SampleResources();
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(WorkerPool.SampleResources), ex);
            return [];
        }
    }

    /// <summary>A probe that samples pages through the ready pool; null while OCR isn't ready.</summary>
    public IOcrSampleProbe? CreateOcrSampleProbe()
    {
        // Requires OCR to be ready, not just a ready pool; a pool whose workers lack OCR gives no
        // probe.
        var pool = OcrState == OcrEngineState.Ready ? ReadyPool : null;
        return pool is null ? null : new PoolOcrSampleProbe(this, pool);
    }

    /// <summary>Why the given OCR settings can't be used right now, or null when they can (or that can't be told yet).</summary>
    public string? CheckSettings(OcrSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Text taken from the PDF's own text layer needs no OCR, so those settings are always
        // accepted.
        if (settings.Source == TextSource.TextLayerOnly)
        {
            return null;
        }

        // While checking, nothing is reported, so the settings screen doesn't show an error before
        // the probe ends; when unavailable, the status text is the reason.
        switch (OcrState)
        {
            case OcrEngineState.Checking:
                return null;
            case OcrEngineState.Unavailable:
                return StatusText;
        }

        // OcrState and ReadyPool each take the lock separately, so a pool replaced between the two
        // reads gives null here and the settings pass.
        var pool = ReadyPool;
        if (pool is null)
        {
            return null;
        }

        try
        {
            // Only a ready pool's OCR checks the settings themselves, such as languages and
            // resolution.
            return pool.Ocr.CheckSettings(settings);
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(CheckSettings), ex);
            // A failed check is reported as a reason rather than treated as acceptable.
            return "The OCR settings couldn't be checked: " + ex.Message;
        }
    }

    /// <summary>A one-line description of the OCR the given settings run.</summary>
    public string Describe(OcrSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Falls back to a text built from the settings when OCR isn't ready or the pool's
        // description throws.
        var pool = OcrState == OcrEngineState.Ready ? ReadyPool : null;
        if (pool is not null)
        {
            try
            {
                return pool.Ocr.Describe(settings);
            }
            catch (Exception ex)
            {
                LogCallFailure(nameof(Describe), ex);
            }
        }

        // Without a version the line reads e.g. "Tesseract (eng, best, 300 dpi)" for Languages
        // "eng" and Dpi 300; the resolution is formatted invariantly.
        var version = EngineVersion;
        var suffix = string.IsNullOrEmpty(version) ? "" : " " + version;
        return $"Tesseract{suffix} ({settings.Languages}, best, {settings.Dpi.ToString(CultureInfo.InvariantCulture)} dpi)";
    }

    /// <summary>Whether the page's OCR result is already cached; false while OCR isn't ready.</summary>
    public bool IsOcrCached(OcrPageRequest request, OcrSettings settings)
    {
        // A missing or not-ready pool reports not cached, so callers plan to recognise the page.
        var pool = OcrState == OcrEngineState.Ready ? ReadyPool : null;
        if (pool is null)
        {
            return false;
        }

        try
        {
            return pool.IsOcrCached(request, settings);
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(IsOcrCached), ex);
            return false;
        }
    }

    /// <summary>Creates the exporter for an open source catalog — the worker-path engine when a worker process is ready, otherwise an in-process one without OCR. Worker calls that fail after that are reported over <see cref="Failed"/>.</summary>
    public ProductionExporter CreateExporter(PdfSourceCatalog catalog)
    {
        // A null catalog throws before the probe wait, since both export paths need it.
        ArgumentNullException.ThrowIfNull(catalog);

        // A bounded wait first: on a fresh app start the probe may still be handshaking, and an
        // export should use the workers rather than quietly fall back in-process. A worker or OCR
        // problem still falls through to the check below — the exporter is usable either way.
        ProbeAsync(retryAfterFailure: true).GetAwaiter().GetResult();

        // The error is read before choosing a path, so the fallback below can report why the
        // workers were skipped.
        var reason = WorkerError;
        var pool = ReadyPool;
        if (pool is not null)
        {
            try
            {
                // The metering wrapper is what the export reports OCR progress from — see OcrMeter.
                var pageOcr = OcrState == OcrEngineState.Ready ? new MeteredPageOcr(pool.Ocr, ExportMeter) : null;
                // Passed as a delegate so a throwing MetadataReader getter is caught inside
                // CreateMetadataReader and replaced by the in-process reader.
                var metadataReader = CreateMetadataReader(() => pool.MetadataReader, catalog, out var sourceInfoError);
                var exporter = new ProductionExporter(pool.ProductionWriter, pool.TextExtractor, pageOcr, metadataReader);
                // Recorded only after the exporter was built, so a throw above leaves the previous
                // engine in place until the fallback records its own.
                _lastExportEngine = new ExportEngine(WorkerCount, null, sourceInfoError);
                return exporter;
            }
            catch (Exception ex)
            {
                AppLog.Warn("The worker processes' exporter couldn't be created; exporting in this process", ex);
                reason = ex.Message;
            }
        }

        // Covers a probe that ended with neither capabilities nor a recorded error, e.g. a pool
        // replaced while this export waited.
        reason ??= "they didn't answer";
        AppLog.Warn("Exporting in this process without OCR: the worker processes couldn't start (" + reason + ")");
        // Source metadata is read in this process here; OCR is omitted on this path.
        var fallbackMetadataReader = CreateMetadataReader(null, catalog, out var fallbackSourceInfoError);
        _lastExportEngine = new ExportEngine(0, reason, fallbackSourceInfoError);
        // The in-process exporter gets null for OCR, so scanned pages are exported without
        // recognised text on this path.
        return new ProductionExporter(new PdfiumProductionWriter(catalog), new PdfiumTextExtractor(catalog), null, fallbackMetadataReader);
    }

    /// <summary>The source-metadata reader for the export just prepared: the worker's when one is available; otherwise the in-process PDFium reader. Null when no reader can run at all: output is never blocked for it.</summary>
    private static ISourceMetadataReader? CreateMetadataReader(Func<ISourceMetadataReader>? fromPool, PdfSourceCatalog catalog, out string? problem)
    {
        // Cleared up front so callers see a problem only when no reader at all could be created.
        problem = null;
        if (fromPool is not null)
        {
            try
            {
                // The pool's reader is preferred; if its getter throws, the in-process reader
                // below is tried instead.
                return fromPool();
            }
            catch (Exception ex)
            {
                AppLog.Warn("The worker processes can't read source metadata; reading it in this process", ex);
            }
        }

        try
        {
            // Without a reader the export still runs; it just carries no source metadata.
            return new PdfSourceMetadataReader(catalog);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Source PDF metadata can't be read; produced PDFs will carry none", ex);
            // A NotImplementedException gets a fixed sentence; any other exception passes its own
            // message on as the problem.
            problem = ex is NotImplementedException ? "the metadata reader isn't available in this build" : ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Opens an export session: while held, the worker pool is not torn down when the worker count
    /// changes — that waits for the last session to close instead. Counted: every open Export dialog
    /// holds one, so closing one of two doesn't strand the other.
    /// </summary>
    public IDisposable BeginExportSession()
    {
        // The counter is raised under _gate so SetWorkerProcesses sees the session before deciding
        // whether to recreate.
        lock (_gate)
        {
            _exportSessions++;
        }

        // The lease runs EndExportSession at most once, however often it is disposed.
        return new Lease(EndExportSession);
    }

    /// <summary>
    /// Marks an export as running for the scope of the returned handle; <see cref="WhenNoExportRunningAsync"/>
    /// completes once the last running export has ended.
    /// </summary>
    public IDisposable BeginExportRun()
    {
        // Everything the next export's meter reports is for that export alone.
        ExportMeter.Reset();

        lock (_gate)
        {
            // The post-increment compares the old count, so only the first of overlapping runs (0
            // to 1) installs a new incomplete signal; a second concurrent run keeps the same one.
            if (_exportRuns++ == 0)
            {
                // RunContinuationsAsynchronously keeps awaiters from running inside _gate when
                // EndExportRun completes the signal.
                _exportIdle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        return new Lease(EndExportRun);
    }

    /// <summary>Whether any <see cref="BeginExportRun"/> scope is currently alive.</summary>
    public bool IsExportRunning
    {
        get
        {
            lock (_gate)
            {
                return _exportRuns > 0;
            }
        }
    }

    /// <summary>Completes when no export run is in progress — immediately when none is running,
    /// otherwise when the last running one ends.</summary>
    public Task WhenNoExportRunningAsync()
    {
        // Returns whichever signal is current: the completed one when idle, otherwise the one
        // completed by the last EndExportRun.
        lock (_gate)
        {
            return _exportIdle.Task;
        }
    }

    /// <summary>Releases the pool and its worker processes and stops following the power state.</summary>
    public void Dispose()
    {
        Task<WorkerPool?>? poolTask;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Set under _gate, so ProbeAsync and RecreatePool calls that follow see it and return.
            _disposed = true;
            _generation++; // Lets any still-running probe notice it is obsolete.
            // The pool task is detached under the lock and disposed outside it, since disposing a
            // pool may take time.
            poolTask = _pool;
            _pool = null;

            // Waiters on a running export are released — a signal that will never come must not
            // keep them hanging.
            _exportIdle.TrySetResult();
        }

        // Read outside _gate; it is only ever set in the constructor's WatchPowerSource.
        if (_watchingPower)
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }

        if (poolTask is null)
        {
            return;
        }

        // A finished creation is disposed now; DisposePool ignores a thrown or null result.
        if (poolTask.IsCompleted)
        {
            DisposePool(poolTask);
        }
        else
        {
            // A creation still running is disposed when it ends; ExecuteSynchronously runs
            // DisposePool on the thread that completes the creation.
            _ = poolTask.ContinueWith(
                DisposePool,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    // Must be called with _gate held.
    private Task<WorkerPool?> GetPoolLocked()
    {
        // Captures the generation at creation time so a failure report from an outdated creation
        // is ignored in CreatePool.
        var generation = _generation;
        // The pool task is created at most once per generation; later callers get the same task
        // back.
        return _pool ??= Task.Run(() => CreatePool(generation));
    }

    /// <summary>
    /// Never throws: any exception is logged and becomes a null result, which the probe and
    /// ReadyPool treat as no pool.
    /// </summary>
    private WorkerPool? CreatePool(int generation)
    {
        try
        {
            // The options read the current settings, so a count changed before creation is used as
            // is; PasswordForSource goes through LookUpPassword so a provider assigned later is
            // still found.
            var options = new WorkerPoolOptions
            {
                // The configured count; 0 means automatic.
                WorkerCount = ConfiguredWorkerCount,
                MultiSessionHost = IsMultiSessionHost,
                UserTessdataRoot = UserTessdataFolder,
                OcrCacheFolder = CacheFolder,
                FailureLogFolder = AppLog.LogFolder,
                PasswordForSource = LookUpPassword,
            };

            var pool = new WorkerPool(WorkerLaunch.ForCurrentProcess(), options);
            // These handlers are removed again in DisposePool, so a dropped pool no longer
            // forwards failures through this service.
            pool.Failed += OnPoolFailed;
            pool.Retrying += OnPoolRetrying;

            // A new pool starts with the current effective effort, covering any setting changed
            // before the pool existed.
            ApplyBackgroundEffort(pool);
            return pool;
        }
        catch (Exception ex)
        {
            AppLog.Warn("The worker pool couldn't be created", ex);
            lock (_gate)
            {
                // Only a creation from the current generation may record its error; one from a
                // replaced pool would overwrite the new pool's state.
                if (generation == _generation)
                {
                    _workerError = ex.Message;
                }
            }

            return null;
        }
    }

    /// <summary>Forwards to <see cref="PasswordForSource"/>, which may be assigned after the pool was created.</summary>
    private string? LookUpPassword(int sourceId) => PasswordForSource?.Invoke(sourceId);

    /// <summary>
    /// Applies the effort to whatever pool task exists, now or once its creation finishes.
    /// </summary>
    private void ApplyBackgroundEffort()
    {
        Task<WorkerPool?>? poolTask;
        lock (_gate)
        {
            poolTask = _pool; // Doesn't create a pool just to recompute it: no pool, nothing to change.
        }

        // The continuation runs synchronously on the completing thread and skips a creation that
        // threw or returned null.
        poolTask?.ContinueWith(
            task =>
            {
                if (task.IsCompletedSuccessfully && task.Result is { } pool)
                {
                    ApplyBackgroundEffort(pool);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Both the creation path and the settings path end here, so the lock decides their order.
    /// </summary>
    private void ApplyBackgroundEffort(WorkerPool pool)
    {
        // Serialised: a pool creation's call and a settings change's call must not interleave —
        // the later one has to win.
        lock (_effortGate)
        {
            try
            {
                // Reads the effective effort inside the lock, so the call that runs last uses the
                // newest setting and power state.
                pool.BackgroundEffort = ToPoolEffort(EffectiveBackgroundOcrEffort);
            }
            catch (ObjectDisposedException)
            {
                // The pool was replaced or disposed in the meantime.
            }
            catch (Exception ex)
            {
                LogCallFailure(nameof(WorkerPool.BackgroundEffort), ex);
            }
        }
    }

    private void WatchPowerSource()
    {
        try
        {
            // The state is read before subscribing, so IsOnBattery is correct right after
            // construction.
            _onBattery = ReadOnBattery();
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            // Reached only when the subscription didn't throw; Dispose relies on it to unsubscribe
            // only what was subscribed.
            _watchingPower = true;
            if (_onBattery)
            {
                AppLog.Info("On battery power: background OCR runs at Low at most");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("The power source can't be followed", ex);
        }
    }

    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Suspend is ignored; the power source is read again on Resume or on a status change.
        if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
        {
            return;
        }

        try
        {
            // A notification arriving after Dispose does nothing, since the handler may already be
            // queued when Dispose unsubscribes.
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
            }

            // Resume is forwarded separately, and its subscriber exceptions are logged, before the
            // battery check continues for the same event.
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                try
                {
                    SystemResumed?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Handling the resume from sleep failed", ex);
                }
            }

            // Events that don't change the power source, e.g. a resume on mains power after a
            // suspend on mains power, stop at the comparison.
            var onBattery = ReadOnBattery();
            if (onBattery == _onBattery)
            {
                return;
            }

            _onBattery = onBattery;
            AppLog.Info(onBattery
                ? "On battery power: background OCR runs at Low at most"
                : "On mains power again: background OCR runs at " + BackgroundOcrEffort);
            // Pushes the capped or restored effort to the pool before PowerSourceChanged lets the
            // settings screen redraw its labels.
            ApplyBackgroundEffort();
            PowerSourceChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Following a power change failed", ex);
        }
    }

    /// <summary>Whether the machine is currently on battery; false when the system reports mains power or can't be asked.</summary>
    private static bool ReadOnBattery() =>
        NativeMethods.GetSystemPowerStatus(out var status) && status.ACLineStatus == 0;

    /// <summary>
    /// Clamps by numeric value, so an out-of-range value such as 7 becomes Full and -1 becomes Off.
    /// </summary>
    private static BackgroundOcrEffort ClampEffort(BackgroundOcrEffort effort) =>
        (BackgroundOcrEffort)Math.Clamp((int)effort, (int)BackgroundOcrEffort.Off, (int)BackgroundOcrEffort.Full);

    /// <summary>The effort that really runs: the chosen one, except that on battery it never goes above <see cref="BackgroundOcrEffort.Low"/> (turning OCR off stays the chosen <see cref="BackgroundOcrEffort.Off"/>).</summary>
    private static BackgroundOcrEffort Effective(BackgroundOcrEffort chosen, bool onBattery) =>
        onBattery && chosen > BackgroundOcrEffort.Low ? BackgroundOcrEffort.Low : chosen;

    /// <summary>
    /// Runs once through _topology; a layout that can't be read is logged once and later read as
    /// null.
    /// </summary>
    private static CpuTopology? ReadTopology()
    {
        try
        {
            return CpuTopology.Current;
        }
        catch (Exception ex)
        {
            AppLog.Warn("The CPU layout couldn't be read; the settings describe background OCR without core counts", ex);
            return null;
        }
    }

    /// <summary>
    /// Runs on the thread pool. It awaits the pool task, then the handshake, and only at the end
    /// touches shared state under _gate, checked against the generation it was started with.
    /// </summary>
    private async Task RunProbeAsync(int generation, Task<WorkerPool?> poolTask)
    {
        // Resolve the recommendation before any worker process exists.
        _ = RecommendedWorkerCount;
        WorkerCapabilities? capabilities = null;
        string? error = null;
        int workers = 0;

        // The pool task yields null when the pool couldn't be created.
        var pool = await poolTask.ConfigureAwait(false);
        // A null pool means CreatePool already logged and possibly recorded the reason, which is
        // reused below.
        if (pool is null)
        {
            lock (_gate)
            {
                // The fallback text covers a creation from an outdated generation, whose error
                // CreatePool did not record.
                error = _workerError ?? "the worker pool couldn't be created";
            }
        }
        else
        {
            try
            {
                // The timeout covers only the capabilities handshake; waiting for the pool task
                // above is not bounded by it.
                using var timeout = new CancellationTokenSource(HandshakeTimeout);
                capabilities = await pool.GetCapabilitiesAsync(timeout.Token).ConfigureAwait(false);
                // The worker count is read only after the handshake succeeded, so a failed probe
                // records 0.
                workers = SafeWorkerCount(pool);
            }
            catch (Exception ex)
            {
                AppLog.Warn("The worker processes didn't answer", ex);
                // A cancellation here comes from the HandshakeTimeout token, hence the fixed
                // one-minute message.
                error = ex is OperationCanceledException
                    ? "the first worker didn't answer within a minute"
                    : ex.Message;
            }
        }

        lock (_gate)
        {
            // A Dispose or RecreatePool during the await moved the generation on, so these results
            // must not land on the newer state.
            if (generation != _generation)
            {
                return; // The pool was replaced (worker count changed) or disposed while probing.
            }

            // Capabilities, error, count and time are written together under _gate, so readers
            // never see a mix of two probes.
            _capabilities = capabilities;
            _workerError = capabilities is null ? error : null;
            _workerCount = workers;
            _probeFinishedUtc = DateTime.UtcNow;
        }

        // The log line is chosen from the local results, outside the lock, with one line for each
        // of the three outcomes.
        if (capabilities is null)
        {
            AppLog.Warn("Worker processes unavailable: " + error + ". Exports run in this process without OCR.");
        }
        else if (capabilities.TesseractVersion is null)
        {
            AppLog.Warn(
                $"Worker processes ready ({workers}), but OCR is unavailable: {capabilities.OcrError}");
        }
        else
        {
            AppLog.Info(
                $"Worker processes ready ({workers}); OCR engine: Tesseract {capabilities.TesseractVersion}, "
                + $"languages: {string.Join(", ", capabilities.Languages)}");
        }

        // Raised after the state is recorded, so StateChanged handlers read the new OcrState and
        // StatusText.
        RaiseStateChanged();
    }

    /// <summary>
    /// Replaces the current pool: detaches it, resets all probe results, moves the generation on,
    /// and starts a new probe, which creates the next pool.
    /// </summary>
    private void RecreatePool()
    {
        Task<WorkerPool?>? old;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Clearing the pending flag here means a recreation requested during a session runs
            // only once.
            _recreatePending = false;
            old = _pool;
            _pool = null;
            _probe = null; // The next ProbeAsync starts against the new worker set.
            _capabilities = null;
            _workerError = null;
            _workerCount = 0;
            // Any probe or creation still running for the old pool now discards its results.
            _generation++;
        }

        // Settings' own path (SetWorkerProcesses) only recreates when no export session is open.
        PoolReplacing?.Invoke(this, EventArgs.Empty);

        RaiseStateChanged();
        if (old is not null)
        {
            // Disposal waits for the old creation to finish on the default scheduler; ContinueWith
            // also runs it at once if the task has already completed.
            _ = old.ContinueWith(DisposePool, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        // The new probe creates the new pool with the current settings, so the requested worker
        // count takes effect here.
        ProbeAsync();
    }

    private void EndExportSession()
    {
        var recreate = false;
        lock (_gate)
        {
            // Only the close that takes the count to 0 triggers a pending recreation; closing one
            // of two open sessions doesn't.
            if (--_exportSessions == 0 && _recreatePending)
            {
                recreate = true;
            }
        }

        if (recreate)
        {
            // Runs outside _gate, as RecreatePool takes the lock and raises events itself.
            RecreatePool();
        }
    }

    private void EndExportRun()
    {
        lock (_gate)
        {
            // Only the last run ending completes the signal, releasing every
            // WhenNoExportRunningAsync waiter at once.
            if (--_exportRuns == 0)
            {
                _exportIdle.TrySetResult();
            }
        }
    }

    /// <summary>Runs a release action once; a second Dispose does nothing.</summary>
    private sealed class Lease(Action release) : IDisposable
    {
        /// <summary>
        /// Interlocked.Exchange swaps the captured action for null, so two Dispose calls, even
        /// concurrent ones, run the release once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }

    /// <summary>Samples pages through a ready pool.</summary>
    private sealed class PoolOcrSampleProbe(WorkerPoolService service, WorkerPool pool) : IOcrSampleProbe
    {
        /// <summary>
        /// At least 1, so a pool that reports 0 workers still allows one sampling job at a time.
        /// </summary>
        public int MaxParallelism => Math.Max(1, pool.WorkerCount);

        /// <summary>
        /// Text-layer counting is queued at background priority so sampling doesn't hold up export
        /// jobs.
        /// </summary>
        public Task<int> CountTextLayerCharsAsync(int sourceId, string sourcePath, int sourcePageIndex, CancellationToken cancellationToken) =>
            pool.CountTextLayerCharsAsync(sourceId, sourcePath, sourcePageIndex, JobPriority.Background, cancellationToken);

        /// <summary>
        /// Routes through the service, so the cache check still answers false once OCR stops being
        /// ready.
        /// </summary>
        public bool IsOcrCached(OcrPageRequest request, OcrSettings settings) => service.IsOcrCached(request, settings);
    }

    /// <summary>The pool failed a worker job; the exporter's in-process fallback decides what the export reports — this is only the private log line. A subscriber's exception must never cross into the pool's background loop.</summary>
    private void OnPoolFailed(object? sender, WorkerFailure failure)
    {
        // The log line is written before subscribers run, so it is kept even if a handler throws.
        AppLog.Warn("Worker job failed: " + DescribeFailure(failure));
        try
        {
            // The event is raised on the pool's thread; catching here keeps a subscriber's
            // exception out of the pool's loop.
            Failed?.Invoke(this, failure);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Handling a worker failure failed", ex);
        }
    }

    /// <summary>The pool retried a job whose first attempt had been in a worker that had misbehaved.</summary>
    private void OnPoolRetrying(object? sender, WorkerFailure firstAttempt)
    {
        // Logged at info level because a retry may still succeed; only Failed means the job was
        // given up.
        AppLog.Info("Worker job retried in a fresh worker: " + DescribeFailure(firstAttempt));
        try
        {
            Retrying?.Invoke(this, firstAttempt);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Handling a worker retry failed", ex);
        }
    }

    /// <summary>One line for the private log: job kind, the PDF page it concerned, how the worker died, the tail of its output.</summary>
    private static string DescribeFailure(WorkerFailure failure)
    {
        // Page indexes are zero-based here and shown one-based, so index 0 on "a.pdf" reads " on
        // a.pdf page 1"; with no source path no page text is added.
        var page = failure.SourcePath is null
            ? ""
            : $" on {Path.GetFileName(failure.SourcePath)}"
              + (failure.SourcePageIndex is { } index
                  ? " page " + (index + 1).ToString(CultureInfo.InvariantCulture)
                  : "");
        // The exit code is included only when the worker process reported one.
        var exitCode = failure.ExitCode is { } code ? $" (exit code {code})" : "";
        // The stderr tail goes on its own indented line, and a blank tail is left out.
        var stderr = string.IsNullOrWhiteSpace(failure.StderrTail) ? "" : Environment.NewLine + "  stderr: " + failure.StderrTail.Trim();
        // For example a render job that died reads "<kind> on a.pdf page 3: <reason> (exit code
        // 1)" followed by any stderr line.
        return $"{failure.JobKind}{page}: {failure.Reason}{exitCode}{stderr}";
    }

    /// <summary>Raises StateChanged without letting a subscriber's exception crash whichever thread reached here (probes complete on the thread pool, the pool replaced on the UI one).</summary>
    private void RaiseStateChanged()
    {
        // Called from probe completions on the thread pool and from RecreatePool on the caller's
        // thread, so handlers must not assume the UI thread.
        try
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Handling a worker pool state change failed", ex);
        }
    }

    /// <summary>
    /// Accepts any finished pool task; a task that threw or returned null has no pool to release.
    /// </summary>
    private void DisposePool(Task<WorkerPool?> task)
    {
        if (task.IsCompletedSuccessfully && task.Result is { } pool)
        {
            // Handlers are removed before Dispose so failures raised during teardown don't reach
            // this service's subscribers.
            pool.Failed -= OnPoolFailed;
            pool.Retrying -= OnPoolRetrying;
            try
            {
                pool.Dispose();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Disposing the worker pool failed", ex);
            }
        }
    }

    /// <summary>
    /// Called after a successful handshake. If the count can't be read, the configured count stands
    /// in, or the recommendation when the setting is automatic.
    /// </summary>
    private int SafeWorkerCount(WorkerPool pool)
    {
        try
        {
            return pool.WorkerCount;
        }
        catch (Exception ex)
        {
            LogCallFailure(nameof(WorkerPool.WorkerCount), ex);
            return ConfiguredWorkerCount > 0 ? ConfiguredWorkerCount : RecommendedWorkerCount;
        }
    }

    /// <summary>
    /// <see cref="WorkerPool.RecommendedWorkerCount"/> clamped into [1, <see cref="MaxWorkerProcesses"/>]; if the call itself throws, falls back to the processor count clamped the same way — halved and capped at 8 on a multi-session host.
    /// </summary>
    private static int ComputeRecommendedWorkerCount(bool multiSessionHost)
    {
        // The recommendation is clamped into 1..64. If it throws, e.g. with 24 logical processors,
        // the fallback is 24 on a single-user machine and 24 / 2 = 12 capped to 8 on a
        // multi-session host; 1 processor gives 1 either way.
        try
        {
            return Math.Clamp(WorkerPool.RecommendedWorkerCount(multiSessionHost), 1, MaxWorkerProcesses);
        }
        catch (Exception ex)
        {
            AppLog.Warn("The recommended worker count couldn't be computed", ex);
            var fallback = Math.Clamp(Environment.ProcessorCount, 1, MaxWorkerProcesses);
            return multiSessionHost ? Math.Clamp(fallback / 2, 1, 8) : fallback;
        }
    }

    /// <summary>
    /// Uses one flag for all members: after the first failure of any call, later failures of every
    /// member go unlogged for this service's lifetime.
    /// </summary>
    private void LogCallFailure(string member, Exception ex)
    {
        // One line is the answer to "why is the share panel silent about the workers" — the panel
        // asks a dozen times a second while it is open.
        if (Interlocked.Exchange(ref _loggedCallFailure, 1) == 0)
        {
            AppLog.Warn($"Worker pool call {member} failed", ex);
        }
    }

    /// <summary>
    /// A completed signal to start from. RunContinuationsAsynchronously matches the signals created
    /// in BeginExportRun, though nothing waits on this one before it is already complete.
    /// </summary>
    private static TaskCompletionSource CompletedSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }
}
