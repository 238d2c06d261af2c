/*
 * Runs a fixed set of worker-process slots that execute queued document jobs, with export jobs
 * ahead of background jobs and background load capped by effort and profile. Callers enter through
 * RunAsync, directly or through the page, OCR and adapter wrappers; it queues a PoolJob and calls
 * DispatchLocked to hand it to an idle slot or start a process. The OnHello, OnResponse and
 * OnExited callbacks move slots through Empty, Starting, Idle and Busy and complete, retry or fail
 * jobs. All shared state is guarded by _gate; launches, sends, mode changes and task completions
 * are queued as effects and run after the lock is released.
 */
using System.Diagnostics;
using System.Globalization;
using SelsaRel.Core.Export;
using SelsaRel.Ocr;
using SelsaRel.Workers.Adapters;
using SelsaRel.Workers.Platform;
using SelsaRel.Workers.Pool;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers;

/// <summary>The worker application's pool of helper processes.</summary>
public sealed class WorkerPool : IWorkerProcessOwner, IDisposable
{
    /// <summary>
    /// Upper bound on slots whether WorkerCount is given or recommended; a requested count of 100
    /// becomes 64.
    /// </summary>
    private const int MaxWorkers = 64;

    /// <summary>How many times a job runs before its failure is reported: once, then once in a fresh worker.</summary>
    private const int MaxAttempts = 2;

    /// <summary>After this many failed starts in a row, the queued jobs fail rather than wait.</summary>
    private const int MaxConsecutiveStartFailures = 2;

    /// <summary>How long a cancelled job may keep its worker after cancellation is requested.</summary>
    private static readonly TimeSpan CancelGracePeriod = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How many pages a combining job may have per configured job timeout; larger jobs get a
    /// multiple of it.
    /// </summary>
    internal const int CombinePagesPerTimeout = 3000;

    /// <summary>The most workers a multi-session host runs by default.</summary>
    public const int MaxMultiSessionWorkers = 8;

    /// <summary>Per job kind, how many successful export jobs' times are kept.</summary>
    public const int JobTimingsKept = 64;

    /// <summary>
    /// Guards the queues, the slots, the counters, the profile and the effort. Code holding it
    /// mostly changes state and appends actions to an effects list. RunEffects runs those actions
    /// after release, so process launches, messages and task continuations don't run inside the
    /// lock.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Export jobs waiting for a slot, in arrival order. Each job keeps its node in QueueNode, so
    /// Cancel can unlink it directly.
    /// </summary>
    private readonly LinkedList<PoolJob> _exportQueue = new();
    /// <summary>
    /// Background jobs waiting for a slot. DequeueLocked only takes from here while the export
    /// queue is empty.
    /// </summary>
    private readonly LinkedList<PoolJob> _backgroundQueue = new();
    private readonly WorkerLaunch _launch;
    private readonly bool _belowNormalPriority;
    /// <summary>
    /// The configured timeout. RunAsync compares a job's timeout with it to decide whether the job
    /// needs its own watchdog settings.
    /// </summary>
    private readonly TimeSpan _jobTimeout;
    private readonly ConfigureMessage _configuration;
    private readonly Func<int, string?>? _passwordForSource;
    /// <summary>
    /// Null when no failure log folder is configured; RecordFailure then only raises the Failed
    /// event.
    /// </summary>
    private readonly FailureLog? _failureLog;
    private readonly WindowsJobObject? _jobObject;
    /// <summary>
    /// One entry per allowed worker, fixed at construction. Its length is both WorkerCount and the
    /// export limit in the foreground profile.
    /// </summary>
    private readonly WorkerSlot[] _slots;
    private readonly TessdataLocator _locator;
    private readonly OcrResultCache? _ocrCache;
    private readonly CpuTopology _topology;
    private readonly IWorkerModeSetter _modes;
    /// <summary>
    /// Watchdog settings shared by every job whose timeout equals the configured one.
    /// </summary>
    private readonly WatchdogSettings _watchdog;
    /// <summary>
    /// Watchdog deadlines and timer due times are measured on this clock. Stopwatch is used only
    /// for the ages and durations that are reported.
    /// </summary>
    private readonly IWatchdogClock _clock;
    private readonly IWorkerActivityProbe _probe;
    // Per kind, the most recent successful export jobs' times, oldest first; guarded by _gate.
    private readonly Queue<JobTiming>[] _jobTimings =
        [.. Enum.GetValues<WorkerJobKind>().Select(_ => new Queue<JobTiming>(JobTimingsKept))];
    /// <summary>
    /// Pre-incremented in RunAsync, so the first job id is 1. DisarmTimerLocked uses 0 to mean "no
    /// job", so a disarmed timer matches no job.
    /// </summary>
    private long _nextJobId;
    private long _jobsCompleted;
    private long _jobsFailed;
    /// <summary>
    /// Counts launches after a slot's first one, incremented in StartLocked.
    /// </summary>
    private int _restarts;
    /// <summary>
    /// Failed starts since the last successful handshake. OnHello resets it; reaching
    /// MaxConsecutiveStartFailures drains the queues.
    /// </summary>
    private int _startFailures;
    private BackgroundEffort _backgroundEffort = BackgroundEffort.Medium;
    private ExportProfile _exportProfile;
    /// <summary>
    /// Set once with Interlocked.Exchange, so only the first scheduling failure is traced. The next
    /// two fields do the same for grant differences and starvation warnings.
    /// </summary>
    private int _modeFailureLogged;
    private int _grantLogged;
    private int _starvationLogged;
    /// <summary>
    /// Volatile because GetCapabilitiesAsync, IsOcrCachedCore and DescribeOcr read it without the
    /// lock; writes happen under _gate.
    /// </summary>
    private volatile WorkerCapabilities? _capabilities;
    private bool _disposed;

    /// <summary>
    /// Starts a pool of up to <see cref="MaxWorkers"/> worker processes — the measured useful
    /// ceiling.
    /// Worker processes are created on demand, up to one per concurrently requested job; they stay
    /// alive between jobs.
    /// </summary>
    public WorkerPool(WorkerLaunch launch, WorkerPoolOptions options)
        : this(launch, options, CpuTopology.Current, null, null, null)
    {
    }

    /// <summary>
    /// Starts the pool with the given CPU topology and lowering mechanism — a seam for tests.
    /// </summary>
    internal WorkerPool(WorkerLaunch launch, WorkerPoolOptions options, CpuTopology topology, IWorkerModeSetter? modes)
        : this(launch, options, topology, modes, null, null)
    {
    }

    /// <summary>
    /// Full constructor. Null seams fall back to the platform mode setter, AwakeClock and
    /// WorkerActivityProbe.
    /// </summary>
    internal WorkerPool(
        WorkerLaunch launch,
        WorkerPoolOptions options,
        CpuTopology topology,
        IWorkerModeSetter? modes,
        IWatchdogClock? clock,
        IWorkerActivityProbe? probe)
    {
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentException.ThrowIfNullOrEmpty(launch.FileName, nameof(launch));
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(topology);
        // A zero or negative timeout is rejected, because the watchdog settings and CombineTimeout
        // are derived from it.
        if (options.JobTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.JobTimeout,
                "The job timeout must be positive.");
        }
        // Copy the argument list and the environment: the caller owns its collections and may change
        // or dispose them while workers are still being launched from these.
        _launch = launch with
        {
            Arguments = [.. launch.Arguments],
            EnvironmentVariables = launch.EnvironmentVariables is { } variables
                ? new Dictionary<string, string>(variables, StringComparer.Ordinal)
                : null
        };
        _belowNormalPriority = options.BelowNormalPriority;
        _topology = topology;
        // Picks the platform's way of changing a worker's scheduling unless a test passes its own;
        // the below-normal flag goes along.
        _modes = modes ?? WorkerModeSetter.ForPlatform(options.BelowNormalPriority);
        _jobTimeout = options.JobTimeout;
        // Built once from the configured timeout. Jobs with a different timeout get their own
        // settings in RunAsync.
        _watchdog = WatchdogSettings.For(options.JobTimeout);
        _clock = clock ?? AwakeClock.Instance;
        _probe = probe ?? WorkerActivityProbe.Instance;
        _passwordForSource = options.PasswordForSource;

        // Workers load the OCR models themselves; they get the model folders in their configuration.
        var tessdataRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(options.TessdataRoot)
            ? TesseractOcr.DefaultTessdataRoot : options.TessdataRoot);
        // A blank user folder becomes null, so neither the locator nor the workers are given a
        // user model folder.
        var userTessdataRoot = string.IsNullOrWhiteSpace(options.UserTessdataRoot)
            ? null : Path.GetFullPath(options.UserTessdataRoot);
        // Sent to every worker by Begin after launch. The protocol version here must equal the one
        // OnHello accepts, or every worker is stopped after its handshake.
        _configuration = new ConfigureMessage
        {
            ProtocolVersion = ProtocolInfo.Version,
            TessdataRoot = tessdataRoot,
            UserTessdataRoot = userTessdataRoot
        };
        // Uses the same roots the workers get, so models resolved here are the ones the workers
        // will load.
        _locator = new TessdataLocator(tessdataRoot, userTessdataRoot);
        // No cache folder means no cache: RecognizeCoreAsync always runs a job, and
        // IsOcrCachedCore returns false.
        _ocrCache = string.IsNullOrWhiteSpace(options.OcrCacheFolder)
            ? null
            : new OcrResultCache(options.OcrCacheFolder);
        _failureLog = string.IsNullOrWhiteSpace(options.FailureLogFolder)
            ? null
            : new FailureLog(options.FailureLogFolder);

        // A positive WorkerCount is capped at MaxWorkers, so 100 gives 64. Zero or negative asks
        // RecommendedWorkerCount, which weighs cores, free memory and the multi-session flag.
        var workerCount = options.WorkerCount > 0
            ? Math.Min(options.WorkerCount, MaxWorkers)
            : RecommendedWorkerCount(topology, SystemResources.AvailablePhysicalMemoryBytes(),
                options.MultiSessionHost);
        _slots = new WorkerSlot[workerCount];
        for (var i = 0; i < workerCount; i++)
        {
            // Each slot owns a timer whose callback is OnSlotTimer; OnSlotTimer casts the callback
            // state back to the slot.
            _slots[i] = new WorkerSlot(i, OnSlotTimer);
        }

        if (OperatingSystem.IsWindows())
        {
            // May be null. The result is passed to every launch, and Dispose disposes it.
            _jobObject = WindowsJobObject.TryCreate();
        }

        // The adapters hold this pool and route their work through it, so they stop working once
        // it is disposed.
        ProductionWriter = new WorkerProductionWriter(this);
        MetadataReader = new WorkerMetadataReader(this);
        TextExtractor = new WorkerTextExtractor(this);
        Ocr = new WorkerOcr(this);
    }

    /// <summary>Raised when a job has failed for good.</summary>
    public event EventHandler<WorkerFailure>? Failed;

    /// <summary>Raised when a job's first attempt failed and it is retried in a fresh worker.</summary>
    public event EventHandler<WorkerFailure>? Retrying;

    /// <summary>How many worker processes the pool may run.</summary>
    public int WorkerCount => _slots.Length;

    /// <summary>The process ids of the running workers.</summary>
    internal IReadOnlyList<int> WorkerProcessIds
    {
        get
        {
            lock (_gate)
            {
                // The snapshot is copied into an array under the lock, so callers enumerate it
                // without holding _gate.
                return _slots.Where(slot => slot.Process is not null)
                    .Select(slot => slot.Process!.ProcessId)
                    .ToArray();
            }
        }
    }

    /// <summary>Per running worker, the mode the pool wants and the mode last applied.</summary>
    internal IReadOnlyList<(int ProcessId, WorkerMode? Desired, WorkerMode? Applied)> WorkerModes
    {
        get
        {
            lock (_gate)
            {
                return _slots.Where(slot => slot.Process is not null)
                    .Select(slot => (slot.Process!.ProcessId, slot.Process.DesiredMode, slot.Process.Applied?.Mode))
                    .ToArray();
            }
        }
    }

    /// <summary>
    /// Waits until no worker in the pool is still running a cancelled export job.
    ///
    /// Cancelling a job does not end its worker: the worker keeps the job's read handle on the source
    /// PDF until it sees the cancellation or its own timeout stops it. A single export engine draining
    /// that worker waits that long too (<see cref="CancelGracePeriod"/>), but with a pool another lane
    /// can start a serialize while one stuck worker still holds its source — and the temporary file of
    /// that serialize cannot be deleted until the worker releases it. Cancellation therefore calls this
    /// before returning, bounding the wait with the pool's own watchdog: the worker is stopped once its
    /// time passes, so the wait is short but never open-ended.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when no worker ran a cancelled export job within the timeout;
    /// <see langword="false"/> when one did longer — its temporary files then wait for the engine's
    /// grace period rather than here. Background OCR work is not waited for: nobody cancels it, and a
    /// background ghost holds no source of an export.
    /// </returns>
    public bool WaitForCancelledExportJobs(TimeSpan timeout)
    {
        // Polls every 50 ms. A cancelled export job still counts while its slot holds it. The slot
        // keeps the job after Cancel, until OnResponse or OnExited clears it or the grace timer
        // stops the worker.
        var waited = Stopwatch.StartNew();
        while (true)
        {
            bool found;
            lock (_gate)
            {
                // Queued or pinned cancelled jobs are not in slot.Job, so only jobs that reached a
                // worker are waited for.
                found = _slots.Any(slot => slot.Job is { Canceled: true, Priority: JobPriority.Export });
            }
            if (!found)
            {
                return true;
            }
            // With a 200 ms timeout this loop checks about five times before giving up.
            if (waited.Elapsed >= timeout)
            {
                return false;
            }
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// What the pool is running for: <see cref="WorkerPoolStats.ExportLimit"/> follows its value.
    /// Setting it re-lowers running workers and lets queued background work in or back out.
    /// </summary>
    public ExportProfile ExportProfile
    {
        get
        {
            lock (_gate)
            {
                return _exportProfile;
            }
        }
        set
        {
            // Only the two named profiles are accepted; any other numeric value throws.
            if (value is not (ExportProfile.FullSpeed or ExportProfile.Background))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown export profile.");
            }
            var effects = new List<Action>();
            lock (_gate)
            {
                // An unchanged value returns early, so no modes are re-applied and no dispatch
                // runs.
                if (_exportProfile == value)
                {
                    return;
                }
                _exportProfile = value;
                // Modes are updated before dispatch. Running jobs switch mode under the new
                // profile, and dispatch then applies the new export limit to queued work.
                UpdateModesLocked(effects);
                DispatchLocked(effects);
            }
            RunEffects(effects);
        }
    }

    /// <summary>
    /// How much of the machine queued background work may take. The value can be changed any time;
    /// it lets queued background work in or keeps it out, and never stops background jobs that are
    /// already running.
    /// </summary>
    public BackgroundEffort BackgroundEffort
    {
        get
        {
            lock (_gate)
            {
                return _backgroundEffort;
            }
        }
        set
        {
            // Any defined effort is accepted, including Off, which makes the background limit
            // zero.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown background effort.");
            }
            var effects = new List<Action>();
            lock (_gate)
            {
                if (_backgroundEffort == value)
                {
                    return;
                }
                // Dispatch only fills idle slots and starts empty ones. A lower effort therefore
                // holds back queued background jobs without touching running ones.
                _backgroundEffort = value;
                DispatchLocked(effects);
            }
            RunEffects(effects);
        }
    }

    /// <summary>
    /// How many background jobs may run at once at the current <see cref="BackgroundEffort"/>;
    /// 0 when background work is off.
    /// </summary>
    public int MaxBackgroundConcurrency
    {
        get
        {
            lock (_gate)
            {
                return BackgroundLimitLocked();
            }
        }
    }

    /// <summary>Current sizes and counters, for diagnostics and tests.</summary>
    public WorkerPoolStats Stats
    {
        get
        {
            lock (_gate)
            {
                // Workers counts every slot that isn't Empty, including slots still
                // Starting.
                return new WorkerPoolStats(
                    Workers: _slots.Count(slot => slot.State != SlotState.Empty),
                    Busy: _slots.Count(slot => slot.State == SlotState.Busy),
                    QueuedExport: _exportQueue.Count,
                    QueuedBackground: _backgroundQueue.Count,
                    JobsCompleted: _jobsCompleted,
                    JobsFailed: _jobsFailed,
                    Restarts: _restarts)
                {
                    BusyBackground = _slots.Count(slot => slot.Job?.Priority == JobPriority.Background),
                    BusyExport = _slots.Count(slot => slot.Job?.Priority == JobPriority.Export),
                    ExportLimit = ExportLimitLocked(),
                    ExportProfile = _exportProfile,
                    Starting = _slots.Count(slot => slot.State == SlotState.Starting)
                };
            }
        }
    }

    /// <summary>What every slot is busy with right now: kind, job, priority, source and age.</summary>
    public IReadOnlyList<WorkerActivity> GetActivity()
    {
        // One timestamp, taken before the lock, so every slot's job age is measured against the
        // same instant.
        var now = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            var result = new WorkerActivity[_slots.Length];
            for (var i = 0; i < _slots.Length; i++)
            {
                result[i] = DescribeLocked(_slots[i], now);
            }
            return result;
        }
    }

    /// <summary>What every running worker process costs right now — CPU, memory, handles.</summary>
    public IReadOnlyList<WorkerResources> SampleResources()
    {
        // Processes are gathered under the lock and sampled after it is released. A slow sample
        // therefore doesn't hold _gate, and a sample that comes back null is skipped.
        List<WorkerProcess> processes = new(_slots.Length);
        lock (_gate)
        {
            if (_disposed)
            {
                return [];
            }
            foreach (var slot in _slots)
            {
                if (slot.Process is { } process)
                {
                    processes.Add(process);
                }
            }
        }
        List<WorkerResources> result = new(processes.Count);
        foreach (var process in processes)
        {
            if (process.TrySample() is { } sample)
            {
                result.Add(sample);
            }
        }
        return result;
    }

    /// <summary>
    /// The measured durations of the most recent export jobs of one kind that succeeded at their
    /// first attempt.
    /// </summary>
    public JobTimings GetJobTimings(WorkerJobKind kind)
    {
        // The kind's numeric value indexes _jobTimings, which has one queue per defined kind, so
        // undefined values are rejected first.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown job kind.");
        }
        lock (_gate)
        {
            // ToArray copies the queue oldest first, so the caller gets a snapshot that later jobs
            // don't change.
            return new JobTimings(kind, _jobTimings[(int)kind].ToArray());
        }
    }

    public async Task<WorkerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        // Fast path: capabilities already known from a probe or from a worker's handshake.
        if (_capabilities is { } known)
        {
            return known;
        }
        // Capabilities come from an actual worker, so they describe what the workers can do. A result
        // without OCR isn't kept, so it is asked again on the next demand.
        // The probe runs as an export job, so background throttling doesn't delay it. Concurrent
        // callers may each run a probe.
        var response = await RunAsync(JobKind.Probe, JobPriority.Export,
                id => new JobRequest { Id = id, Kind = JobKind.Probe },
                sourcePath: null, sourcePageIndex: null, subject: null, cancellationToken)
            .ConfigureAwait(false);
        // A probe reply without capabilities is treated as bad data and surfaces as
        // InvalidDataException.
        var capabilities = ToCapabilities(response.Capabilities
            ?? throw new InvalidDataException("A worker answered a probe without capabilities."));
        // A result without an OCR version is returned but not stored, so the next caller probes
        // again.
        if (capabilities.TesseractVersion is null)
        {
            return capabilities; // worker-reported OCR unavailability is retried on next demand
        }
        lock (_gate)
        {
            // ??= keeps whichever result was stored first, by another probe or by OnHello, so
            // every caller after that sees the same object.
            return _capabilities ??= capabilities;
        }
    }

    /// <inheritdoc />
    public IPdfProductionWriter ProductionWriter { get; }

    /// <inheritdoc />
    public ISourceMetadataReader MetadataReader { get; }

    /// <inheritdoc />
    public ITextExtractor TextExtractor { get; }

    /// <inheritdoc />
    public IPageOcr Ocr { get; }

    /// <inheritdoc />
    public async Task<int> CountTextLayerCharsAsync(
        int sourceId, string sourcePath, int sourcePageIndex, JobPriority priority, CancellationToken cancellationToken)
    {
        var response = await RunPageJobAsync(JobKind.CountTextLayerChars, sourceId, sourcePath, sourcePageIndex,
            priority, cancellationToken).ConfigureAwait(false);
        // For this job kind the character count comes back in the response's Number field.
        return response.Number;
    }

    /// <inheritdoc />
    public Task<OcrPageResult> RecognizeAsync(OcrPageRequest request, OcrSettings settings,
        JobPriority priority, CancellationToken cancellationToken)
        => RecognizeCoreAsync(request, settings, priority, cancellationToken);

    /// <summary>
    /// Order matters: capabilities first (this may start a worker and run a probe), then model
    /// resolution, then the cache, and only then a job. Each earlier step can end the call without
    /// a job.
    /// </summary>
    internal async Task<OcrPageResult> RecognizeCoreAsync(
        OcrPageRequest request, OcrSettings settings, JobPriority priority, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(request.SourcePath, nameof(request));
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        var capabilities = await GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        // Without an OCR version the worker's reported OCR error becomes the exception message.
        var version = capabilities.TesseractVersion
            ?? throw new InvalidOperationException(capabilities.OcrError ?? "OCR isn't available.");
        // Models are resolved here, so missing models stop the job before it reaches a worker.
        var models = TesseractOcr.ResolveModels(_locator, settings, out var modelsMessage)
            ?? throw new InvalidOperationException(modelsMessage);

        // The full path is used in the cache key, the job and the failure records, so relative and
        // absolute spellings of one file agree.
        var sourcePath = Path.GetFullPath(request.SourcePath);
        // Normalizes rotation to 0–3 even for negative values: -1 gives ((-1 % 4) + 4) % 4 = 3,
        // and 5 gives 1. Equivalent rotations therefore share one cache key.
        var turns = ((request.QuarterTurns % 4) + 4) % 4;
        string? cacheKey = null;
        SourceStamp stamp = default;
        // When the source's stamp can't be read, the job goes out without the cache.
        if (_ocrCache is not null && SourceStamp.TryRead(sourcePath, out stamp))
        {
            // The key covers the source stamp, page, rotation, models, DPI and engine version.
            // Changing any of them gives a different hash and a cache miss.
            var key = OcrCacheKey.For(stamp, request.SourcePageIndex, turns, models, settings.Dpi, version);
            cacheKey = OcrResultCache.ComputeHash(key);
            if (_ocrCache.TryGet(cacheKey, out var cachedText, out var cachedConfidence))
            {
                // Only on this path is the third argument true, meaning the text came from the
                // cache and no worker ran.
                return new OcrPageResult(cachedText, cachedConfidence, true, null);
            }
        }

        // The job carries the source's password and the normalized rotation.
        var page = new PageJob(new SourceRef(request.SourceId, sourcePath, PasswordFor(request.SourceId)),
            request.SourcePageIndex, turns);
        // The worker is told the same model roots it got in its configuration, together with the
        // resolved languages and the DPI.
        var ocr = new OcrJobSettings(models.Languages, settings.Dpi, _configuration.TessdataRoot,
            _configuration.UserTessdataRoot);
        JobResponse response;
        try
        {
            response = await RunAsync(JobKind.Ocr, priority,
                    id => new JobRequest { Id = id, Kind = JobKind.Ocr, Page = page, Ocr = ocr },
                    sourcePath, request.SourcePageIndex, subject: null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (WorkerJobException exception) when (!exception.IsStartFailure)
        {
            // A failed recognition becomes a page without text rather than a failed job; the failure
            // log keeps the record.
            return new OcrPageResult(string.Empty, 0, false, exception.Failure.Reason);
        }
        // On success the recognized text (empty if absent), the mean confidence in Number, and any
        // failure the worker reported are passed on.
        var result = new OcrPageResult(response.Text ?? string.Empty, response.Number, false,
            response.OcrFailure);
        // Stored only when the source still has the stamp the key was made from.
        if (cacheKey is not null && !result.Failed
            && SourceStamp.TryRead(sourcePath, out var after) && after == stamp)
        {
            // Results marked as failed are never stored, so a later request for the same page runs
            // recognition again.
            _ocrCache!.Store(cacheKey, result.Text, result.MeanConfidence);
        }
        return result;
    }

    /// <inheritdoc />
    public bool IsOcrCached(OcrPageRequest request, OcrSettings settings)
        => IsOcrCachedCore(request, settings);

    /// <summary>
    /// Uses the same key as RecognizeCoreAsync but never starts a worker. Until capabilities are
    /// known, or when the models or the stamp can't be resolved, it answers false.
    /// </summary>
    internal bool IsOcrCachedCore(OcrPageRequest request, OcrSettings settings)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(settings);
        if (_ocrCache is null || _capabilities?.TesseractVersion is not { } version
            || string.IsNullOrEmpty(request.SourcePath)
            || TesseractOcr.ResolveModels(_locator, settings, out _) is not { } models
            || !SourceStamp.TryRead(Path.GetFullPath(request.SourcePath), out var stamp))
        {
            return false;
        }
        // Same rotation normalization as RecognizeCoreAsync, so both build identical keys.
        var turns = ((request.QuarterTurns % 4) + 4) % 4;
        var key = OcrCacheKey.For(stamp, request.SourcePageIndex, turns, models, settings.Dpi, version);
        return _ocrCache.TryGet(OcrResultCache.ComputeHash(key), out _, out _);
    }

    /// <summary>
    /// Why the given OCR settings can't be used, or <see langword="null"/> when they can.
    /// </summary>
    internal string? CheckOcrSettings(OcrSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Text-layer extraction needs no OCR engine, so no worker is probed.
        if (settings.Source == TextSource.TextLayerOnly)
        {
            return null;
        }
        WorkerCapabilities capabilities;
        try
        {
            // Blocks the calling thread on GetCapabilitiesAsync, which may start a worker and wait
            // for its probe. Exception types other than the two caught here propagate.
            capabilities = GetCapabilitiesAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is WorkerJobException or ObjectDisposedException)
        {
            return "OCR isn't available: " + exception.Message;
        }
        if (capabilities.TesseractVersion is null)
        {
            return capabilities.OcrError ?? "OCR isn't available.";
        }
        // ResolveModels leaves the message null when the models resolve, and that null is the
        // "usable" answer.
        TesseractOcr.ResolveModels(_locator, settings, out var message);
        return message;
    }

    /// <summary>A description of the OCR engine and the models the given settings use.</summary>
    internal string DescribeOcr(OcrSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Uses the known engine version if there is one. Otherwise it probes once and, if the
        // probe fails, describes the settings with a null version.
        var version = _capabilities?.TesseractVersion;
        if (version is null)
        {
            try
            {
                version = GetCapabilitiesAsync().GetAwaiter().GetResult().TesseractVersion;
            }
            catch (Exception exception) when (exception is WorkerJobException or ObjectDisposedException)
            {
            }
        }
        return TesseractOcr.Describe(version, settings);
    }

    /// <summary>Sends one page job to a pool worker and waits for its outcome or failure.</summary>
    internal Task<JobResponse> RunPageJobAsync(
        JobKind kind, int sourceId, string sourcePath, int pageIndex, JobPriority priority,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);
        // The full path goes into both the job and the queue record, so failures and activity
        // report the same path.
        var fullPath = Path.GetFullPath(sourcePath);
        // Each job carries its source's password, if it has one.
        var page = new PageJob(new SourceRef(sourceId, fullPath, PasswordFor(sourceId)), pageIndex, 0);
        return RunAsync(kind, priority, id => new JobRequest { Id = id, Kind = kind, Page = page },
            fullPath, pageIndex, subject: null, cancellationToken);
    }

    /// <summary>
    /// No callback, a null result or an empty string all mean the source has no password.
    /// </summary>
    internal string? PasswordFor(int sourceId)
        => _passwordForSource?.Invoke(sourceId) is { Length: > 0 } password ? password : null;

    /// <summary>
    /// Queues a job and returns its outcome. Export jobs go before background jobs; a job timeout
    /// other than the configured one gets its own watchdog settings.
    /// </summary>
    internal Task<JobResponse> RunAsync(
        JobKind kind, JobPriority priority, Func<long, JobRequest> createRequest, string? sourcePath,
        int? sourcePageIndex, string? subject, CancellationToken cancellationToken, TimeSpan? jobTimeout = null)
    {
        // A token that is already cancelled returns a cancelled task without taking a job id or
        // queuing anything.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<JobResponse>(cancellationToken);
        }
        if (priority is not (JobPriority.Background or JobPriority.Export))
        {
            throw new ArgumentOutOfRangeException(nameof(priority), priority, "Unknown job priority.");
        }
        var effects = new List<Action>();
        PoolJob job;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The id is assigned under the lock and passed to createRequest. The request then
            // carries the id that OnResponse checks against the slot's job.
            var id = ++_nextJobId;
            // A timeout equal to the configured one leaves Watchdog null and uses the shared
            // settings. CombineTimeout(4500) gives twice the timeout and therefore its own
            // settings.
            job = new PoolJob(id, kind, priority, createRequest(id), sourcePath, sourcePageIndex, subject,
                cancellationToken)
            {
                Watchdog = jobTimeout is { } timeout && timeout != _jobTimeout ? WatchdogSettings.For(timeout) : null
            };
            // The node is kept on the job so Cancel and Dispose can unlink it; DequeueLocked
            // clears it when the job leaves the queue.
            job.QueueNode = (priority == JobPriority.Export ? _exportQueue : _backgroundQueue).AddLast(job);
            // Dispatch runs at once, so an idle slot can take the new job, or a worker can start
            // for it, before RunAsync returns.
            DispatchLocked(effects);
        }
        RunEffects(effects);
        if (cancellationToken.CanBeCanceled)
        {
            // If the token is already cancelled, the callback may run right away and Cancel
            // finishes the job. The worker may also have completed the job by now.
            var registration = cancellationToken.UnsafeRegister(static state =>
            {
                var (pool, pending) = ((WorkerPool, PoolJob))state!;
                pool.Cancel(pending);
            }, (this, job));
            bool finished;
            lock (_gate)
            {
                // The registration is stored only on an unfinished job. FinishLocked reads it at
                // finish time; when the job finished first, it read nothing, so it is unregistered
                // here instead.
                finished = job.Finished;
                if (!finished)
                {
                    job.Registration = registration;
                }
            }
            if (finished)
            {
                registration.Unregister();
            }
        }
        return job.Completion.Task;
    }

    void IWorkerProcessOwner.OnHello(WorkerProcess process, HelloMessage hello)
    {
        var effects = new List<Action>();
        var wrongProtocol = false;
        lock (_gate)
        {
            // Callbacks from a replaced process, or a second hello from a slot that is no longer
            // Starting, are ignored.
            var slot = process.Slot;
            if (slot.Process != process || slot.State != SlotState.Starting)
            {
                return;
            }
            // A mismatched version leaves the slot Starting. The Stop below ends the process, and
            // OnExited then counts it as a failed start.
            if (hello.ProtocolVersion != ProtocolInfo.Version)
            {
                wrongProtocol = true;
            }
            else
            {
                slot.State = SlotState.Idle;
                // A good handshake breaks the run of failed starts, so queued jobs are not
                // drained.
                _startFailures = 0;
                if (_capabilities is null && hello.TesseractVersion is not null)
                {
                    // A handshake that reports an OCR engine fills the capabilities, which spares
                    // a probe job later.
                    _capabilities = ToCapabilities(hello);
                }
                // The newly idle slot takes its pinned retry first, otherwise the next queued job
                // the limits allow.
                DispatchLocked(effects);
            }
        }
        if (wrongProtocol)
        {
            // Stopped outside the lock. The stop reason becomes the reason OnExited reports for
            // the failed start.
            process.Stop(string.Create(CultureInfo.InvariantCulture,
                $"The worker speaks protocol version {hello.ProtocolVersion}, not 6: it is another build of SelsaRel."));
        }
        RunEffects(effects);
    }

    void IWorkerProcessOwner.OnResponse(WorkerProcess process, JobResponse response)
    {
        var effects = new List<Action>();
        lock (_gate)
        {
            var slot = process.Slot;
            // Drops answers from a replaced process and answers whose id isn't the slot's current
            // job, such as a late reply after the slot moved on.
            if (slot.Process != process || slot.Job is not { } job || job.Id != response.Id)
            {
                return;
            }
            // The slot is freed and its timer disarmed before the job completes, so a timer firing
            // late finds no job to act on.
            slot.Job = null;
            slot.State = SlotState.Idle;
            job.Slot = null;
            DisarmTimerLocked(slot);
            // A cancelled job is already finished: its slot is still freed, but its timing and
            // outcome are dropped.
            if (!job.Finished)
            {
                RecordTimingLocked(job, response);
                CompleteLocked(job, response, effects);
            }
            DispatchLocked(effects);
        }
        RunEffects(effects);
    }

    void IWorkerProcessOwner.OnExited(WorkerProcess process, int? exitCode, string? protocolError)
    {
        var effects = new List<Action>();
        lock (_gate)
        {
            var slot = process.Slot;
            if (slot.Process != process)
            {
                return;
            }
            // Only Idle or Busy count as running. A process that exits while Starting never
            // finished its handshake and is handled as a failed start.
            var wasRunning = slot.State is SlotState.Idle or SlotState.Busy;
            var job = slot.Job;
            slot.Job = null;
            slot.Process = null;
            slot.State = SlotState.Empty;
            DisarmTimerLocked(slot);
            // After Dispose the slot was already cleared and its jobs failed, so this check rarely
            // passes. When it does, nothing more happens.
            if (_disposed)
            {
                return;
            }
            var exit = exitCode is { } code ? ExitCodes.Describe(code) : "exit code unknown";
            // Reason precedence: a reason the pool gave when it stopped the process (watchdog,
            // cancellation, protocol version), then a protocol error, then a crash or an early
            // exit.
            var reason = process.StopReason
                ?? (protocolError is not null
                    ? "The worker process broke the protocol (" + protocolError + ")."
                    : wasRunning
                        ? "The worker process crashed (" + exit + ")."
                        : "It ended before its handshake (" + exit + ").");
            var stderr = process.StderrTail;
            if (job is not null)
            {
                job.Slot = null;
                if (!job.Finished)
                {
                    // Only unfinished jobs are retried or failed; a cancelled job's worker exiting
                    // just frees the slot.
                    AttemptFailedLocked(slot, job, reason, exitCode, stderr, effects);
                }
            }
            if (wasRunning)
            {
                // The empty slot may be restarted by dispatch if queued work needs it. A retried
                // job has already restarted it through AttemptFailedLocked.
                DispatchLocked(effects);
            }
            else
            {
                // An early exit counts toward MaxConsecutiveStartFailures and fails any job pinned
                // to this slot.
                StartFailedLocked(slot, "The worker process could not be started: " + reason, exitCode, stderr,
                    effects);
            }
        }
        RunEffects(effects);
    }

    /// <summary>
    /// Three cases. A queued job is unlinked. A job waiting for a fresh worker is unpinned, and
    /// that worker later takes other work. A running job keeps its slot until its worker answers,
    /// exits or is stopped. In every case the task is cancelled at once.
    /// </summary>
    private void Cancel(PoolJob job)
    {
        var effects = new List<Action>();
        lock (_gate)
        {
            if (job.Finished)
            {
                return;
            }
            job.Canceled = true;
            if (job.QueueNode is { } node)
            {
                node.List!.Remove(node);
                job.QueueNode = null;
            }
            else if (job.PinnedTo is { } pinnedSlot)
            {
                pinnedSlot.Pinned = null;
                job.PinnedTo = null;
            }
            else if (job.Slot is { Process: { } process } slot && slot.Job == job)
            {
                // The worker gets full speed to notice the cancellation, and a grace period to stop.
                job.CancelBoost = true;
                SetDesiredModeLocked(process, WorkerMode.Export, effects);
                var id = job.Id;
                effects.Add(() => process.TrySend(new ParentMessage { Cancel = id }));
                // Replaces the watchdog deadline with the grace deadline. When it fires,
                // OnSlotTimer sees Canceled and stops the worker.
                ArmTimerLocked(slot, job.Id, _clock.Now + CancelGracePeriod);
            }
            var token = job.CancellationToken;
            // The caller's token is captured, so the task is cancelled with that token.
            FinishLocked(job, effects, () => job.Completion.TrySetCanceled(token));
        }
        RunEffects(effects);
    }

    /// <summary>
    /// Two passes. The first gives idle slots their pinned job or the next job the limits allow.
    /// The second starts empty slots for queued work that the limits would let in but no idle slot
    /// can take.
    /// </summary>
    private void DispatchLocked(List<Action> effects)
    {
        if (_disposed)
        {
            return;
        }
        var backgroundProfile = _exportProfile == ExportProfile.Background;
        // Both limits are read once per pass. Counts are updated locally as jobs are assigned, so
        // one pass can't overshoot a limit.
        var backgroundLimit = BackgroundLimitLocked();
        var exportLimit = ExportLimitLocked();
        // Pinned jobs count as in flight, so a retry waiting for its fresh worker keeps its place
        // against the limits.
        var (export, background) = InFlightLocked();
        foreach (var slot in _slots)
        {
            if (slot.State != SlotState.Idle)
            {
                continue;
            }
            // A pinned retry bypasses the limit checks; it was already counted in InFlightLocked.
            var job = slot.Pinned;
            if (job is not null)
            {
                slot.Pinned = null;
                job.PinnedTo = null;
            }
            else
            {
                // In the background profile, background jobs count against the export limit too.
                var exportLoad = export + (backgroundProfile ? background : 0);
                // Example in the background profile with an export limit of 2, one export and one
                // background job running: the load is 2, so neither kind is dequeued.
                job = DequeueLocked(exportLoad < exportLimit,
                    background < backgroundLimit && (!backgroundProfile || exportLoad < exportLimit));
                if (job is null)
                {
                    continue;
                }
                if (job.Priority == JobPriority.Background)
                {
                    background++;
                }
                else
                {
                    export++;
                }
            }
            AssignLocked(slot, job, effects);
        }

        // Start as many workers as the queued work the limits let in, counting those already starting.
        var exportInUse = export + (backgroundProfile ? background : 0);
        var exportRoom = Math.Max(0, exportLimit - exportInUse);
        var exportWanted = Math.Min(_exportQueue.Count, exportRoom);
        var backgroundRoom = Math.Max(0, backgroundLimit - background);
        if (backgroundProfile)
        {
            // In the background profile, background jobs only get the export room left after
            // queued export work.
            backgroundRoom = Math.Min(backgroundRoom, exportRoom - exportWanted);
        }
        var wanted = exportWanted + Math.Min(_backgroundQueue.Count, backgroundRoom);
        // Slots starting for a pinned retry already have their job, so they don't count toward the
        // wanted number.
        var starting = _slots.Count(slot => slot.State == SlotState.Starting && slot.Pinned is null);
        foreach (var candidate in _slots)
        {
            if (starting >= wanted)
            {
                break;
            }
            // Only empty, unpinned slots are started. A pinned slot is already being restarted for
            // its retry.
            if (candidate.State == SlotState.Empty && candidate.Pinned is null)
            {
                StartLocked(candidate, effects);
                starting++;
            }
        }
    }

    private PoolJob? DequeueLocked(bool export, bool background)
    {
        // Any queued export job blocks the background queue, even when export may not run now.
        // Background work waits behind every queued export job.
        var queue = _exportQueue.Count > 0
            ? (export ? _exportQueue : null)
            : (background ? _backgroundQueue : null);
        var node = queue?.First;
        if (node is null)
        {
            return null;
        }
        queue!.RemoveFirst();
        node.Value.QueueNode = null;
        return node.Value;
    }

    /// <summary>
    /// Off gives 0. Otherwise the topology's figure is clamped to 1..slots: 12 on 8 slots gives 8,
    /// and 0 gives 1.
    /// </summary>
    private int BackgroundLimitLocked()
        => _backgroundEffort != BackgroundEffort.Off
            ? Math.Clamp(_topology.BackgroundConcurrency(_backgroundEffort), 1, _slots.Length)
            : 0;

    /// <summary>
    /// The foreground profile may use every slot. The background profile uses the topology's
    /// figure, clamped to at least one slot.
    /// </summary>
    private int ExportLimitLocked()
        => _exportProfile != ExportProfile.Background
            ? _slots.Length
            : Math.Clamp(_topology.BackgroundExportConcurrency, 1, _slots.Length);

    private static WorkerActivity DescribeLocked(WorkerSlot slot, long now)
    {
        // Empty with no launches means never started; Starting after more than one launch means a
        // restart.
        var state = slot.State switch
        {
            SlotState.Empty => slot.Launches == 0 ? WorkerSlotState.NotStarted : WorkerSlotState.Stopped,
            SlotState.Starting => slot.Launches > 1 ? WorkerSlotState.Restarting : WorkerSlotState.Starting,
            SlotState.Idle => WorkerSlotState.Idle,
            _ => WorkerSlotState.Busy
        };
        var process = slot.Process;
        WorkerJobInfo? jobInfo = null;
        if (slot.Job is { } job)
        {
            // The subject is reported only for write jobs. The age is the tick difference over
            // Stopwatch.Frequency: three Frequency's worth of ticks gives 3 s.
            jobInfo = new WorkerJobInfo(job.Id, ToPublic(job.Kind), job.Priority, job.SourcePath, job.SourcePageIndex,
                job.Kind == JobKind.WriteDocument ? job.Subject : null, job.Request.Write?.Pages.Count,
                job.StartedUtc, TimeSpan.FromSeconds((double)(now - job.StartedTimestamp) / Stopwatch.Frequency),
                job.Attempts, job.Canceled);
        }
        var applied = process?.Applied;
        // Scheduling read back from the process wins. Otherwise only the desired mode is known,
        // and priority and efficiency are reported as null.
        WorkerScheduling? scheduling = applied is not null
            ? new WorkerScheduling(applied.Mode == WorkerMode.Background, applied.PriorityClass, applied.EfficiencyMode)
            : process?.DesiredMode is { } desired
                ? new WorkerScheduling(desired == WorkerMode.Background, null, null)
                : null;
        return new WorkerActivity(slot.Index, state, process?.ProcessId, jobInfo, scheduling, slot.Pinned is not null);
    }

    /// <summary>
    /// Maps the internal kind to the public one; the public value also indexes _jobTimings.
    /// </summary>
    internal static WorkerJobKind ToPublic(JobKind kind) => kind switch
    {
        JobKind.WriteDocument => WorkerJobKind.WriteDocument,
        JobKind.ExtractText => WorkerJobKind.ExtractText,
        JobKind.CountTextLayerChars => WorkerJobKind.CountTextLayerChars,
        JobKind.Ocr => WorkerJobKind.Ocr,
        JobKind.Probe => WorkerJobKind.Probe,
        JobKind.ReadMetadata => WorkerJobKind.ReadMetadata,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown job kind.")
    };

    private void RecordTimingLocked(PoolJob job, JobResponse response)
    {
        // Only export jobs that succeeded at their first attempt are timed; retries, errors and
        // OCR failures are left out.
        if (job.Priority != JobPriority.Export || job.Attempts != 1 || response.Error is not null
            || response.OcrFailure is not null)
        {
            return;
        }
        var timings = _jobTimings[(int)ToPublic(job.Kind)];
        // The queue is bounded: the 65th timing pushes out the oldest.
        if (timings.Count == JobTimingsKept)
        {
            timings.Dequeue();
        }
        // The time since AssignLocked started this attempt, plus whether it ever ran in background
        // mode.
        timings.Enqueue(new JobTiming(Stopwatch.GetElapsedTime(job.StartedTimestamp), job.RanInBackground));
    }

    private (int Export, int Background) InFlightLocked()
    {
        var export = 0;
        var background = 0;
        foreach (var slot in _slots)
        {
            Count(slot.Job);
            Count(slot.Pinned);
        }
        return (export, background);

        // Counts a slot's running job and its pinned job alike.
        void Count(PoolJob? job)
        {
            if (job is null)
            {
                return;
            }
            if (job.Priority == JobPriority.Background)
            {
                background++;
            }
            else
            {
                export++;
            }
        }
    }

    /// <summary>
    /// Called only for Idle slots, which have a process after their handshake. Attempts counts
    /// assignments, so a retry runs with Attempts 2 and its failure is final.
    /// </summary>
    private void AssignLocked(WorkerSlot slot, PoolJob job, List<Action> effects)
    {
        slot.State = SlotState.Busy;
        slot.Job = job;
        job.Slot = slot;
        job.Attempts++;
        job.StartedTimestamp = Stopwatch.GetTimestamp();
        job.StartedUtc = DateTime.UtcNow;
        // The previous attempt's watch is cleared before choosing the mode, so its Testing flag
        // can't force export mode onto the new attempt.
        job.Watch = null;
        var process = slot.Process!;
        var mode = DesiredModeLocked(job);
        // Sticky: once an attempt runs in background mode, the job keeps that flag, and later
        // watches treat it as possibly starved.
        job.RanInBackground |= mode == WorkerMode.Background;
        var watch = new JobWatch(job.Watchdog ?? _watchdog, _clock.Now, job.RanInBackground);
        job.Watch = watch;
        ArmTimerLocked(slot, job.Id, watch.Due);
        SetDesiredModeLocked(process, mode, effects);
        var message = new ParentMessage { Job = job.Request };
        // The mode effect is queued before the send. Effects run in order, so the mode change runs
        // first.
        effects.Add(() => process.TrySend(message));
        if (watch.Starvable)
        {
            // A starvable watch needs a baseline activity sample. It is taken outside the lock,
            // after the job is sent.
            effects.Add(() => TakeBaseline(slot, job, watch, process));
        }
    }

    private WorkerMode DesiredModeLocked(PoolJob job)
    {
        // A cancel boost or a watchdog test forces export mode whatever the job's priority or the
        // profile.
        if (job.CancelBoost || job.Watch is { Testing: true })
        {
            return WorkerMode.Export;
        }
        // Only an export job in the foreground profile runs in export mode; an export job under
        // the background profile runs in background mode.
        return job.Priority != JobPriority.Background && _exportProfile != ExportProfile.Background
            ? WorkerMode.Export
            : WorkerMode.Background;
    }

    private void UpdateModesLocked(List<Action> effects)
    {
        foreach (var slot in _slots)
        {
            // Slots without a running job, a process or a watch are skipped.
            if (slot.Job is not { } job || slot.Process is not { } process || job.Watch is not { } watch)
            {
                continue;
            }
            var mode = DesiredModeLocked(job);
            SetDesiredModeLocked(process, mode, effects);
            // A job that drops to background mode becomes starvable and gets a fresh baseline.
            // Returning to export mode later doesn't clear that.
            if (mode == WorkerMode.Background && !watch.Starvable)
            {
                job.RanInBackground = true;
                watch.MarkStarvable();
                effects.Add(() => TakeBaseline(slot, job, watch, process));
            }
        }
    }

    private void SetDesiredModeLocked(WorkerProcess process, WorkerMode mode, List<Action> effects)
    {
        // Skipping an unchanged mode avoids queuing a redundant apply.
        if (process.DesiredMode == mode)
        {
            return;
        }
        process.DesiredMode = mode;
        effects.Add(() => ApplyMode(process));
    }

    private void ApplyMode(WorkerProcess process)
    {
        try
        {
            // Runs outside the lock as an effect. When the process reports the scheduling it got,
            // that is checked against what was asked for.
            if (process.ApplyLatest(_modes) is { } applied)
            {
                CheckGranted(process, applied);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (Exception exception)
        {
            // InvalidOperationException above is dropped silently. Any other failure is traced
            // once per pool, and the worker keeps the scheduling it has.
            if (Interlocked.Exchange(ref _modeFailureLogged, 1) == 0)
            {
                Trace.TraceWarning(
                    $"SelsaRel worker pool: worker {process.ProcessId} couldn't be put in {process.DesiredMode} mode; it runs as Windows reports ({Describe(process.Applied)}; further " +
                    $"failures aren't logged): {exception}");
            }
        }
    }

    private void CheckGranted(WorkerProcess process, AppliedScheduling applied)
    {
        var background = applied.Mode == WorkerMode.Background;
        // With the below-normal setting, a background worker should be Idle and an export worker
        // BelowNormal. A null read-back counts as no difference.
        var priorityDiffers = _belowNormalPriority && applied.PriorityClass is { } priorityClass
            && priorityClass != (background ? ProcessPriorityClass.Idle : ProcessPriorityClass.BelowNormal);
        // Efficiency mode should be on exactly when the mode is background; an unknown value isn't
        // compared.
        var efficiencyDiffers = applied.EfficiencyMode is { } efficiency && efficiency != background;
        if ((priorityDiffers || efficiencyDiffers) && Interlocked.Exchange(ref _grantLogged, 1) == 0)
        {
            Trace.TraceWarning(
                $"SelsaRel worker pool: worker {process.ProcessId} was put in {applied.Mode} mode, but " +
                $"Windows reports {Describe(applied)} (a policy may refuse the change); it runs as granted (further " +
                "differences aren't logged).");
        }
    }

    private static string Describe(AppliedScheduling? applied)
    {
        if (applied is null)
        {
            return "nothing read back";
        }
        var priority = applied.PriorityClass?.ToString() ?? "unknown";
        var efficiency = applied.EfficiencyMode switch
        {
            true => "on",
            false => "off",
            null => "unknown"
        };
        return "priority " + priority + ", Efficiency mode " + efficiency;
    }

    private void TakeBaseline(WorkerSlot slot, PoolJob job, JobWatch watch, WorkerProcess process)
    {
        // Sampled outside the lock; a failed sample leaves the watch without a baseline.
        if (SampleActivity(process) is not { } sample)
        {
            return;
        }
        lock (_gate)
        {
            // Stored only if the slot still runs the same job under the same watch, so a late
            // sample can't attach to a later attempt.
            if (slot.Job == job && job.Watch == watch)
            {
                watch.SetBaseline(sample);
            }
        }
    }

    private ActivitySample? SampleActivity(WorkerProcess process)
    {
        try
        {
            // Probe failures of any kind are traced and reported as null; callers treat null as
            // "no sample".
            return _probe.Sample(process);
        }
        catch (Exception exception)
        {
            Trace.TraceError($"SelsaRel worker pool: sampling worker {process.ProcessId} failed: {exception}");
            return null;
        }
    }

    private void StartLocked(WorkerSlot slot, List<Action> effects)
    {
        // The process is cleared so a late hello from an older process fails the identity check in
        // OnHello.
        slot.State = SlotState.Starting;
        slot.Process = null;
        // Each start gets a new generation. Launch discards its result if the generation changed
        // meanwhile, as Dispose does.
        var generation = ++slot.Generation;
        if (slot.Launches > 0)
        {
            _restarts++;
        }
        slot.Launches++;
        // The launch itself runs outside the lock.
        effects.Add(() => Launch(slot, generation));
    }

    private void Launch(WorkerSlot slot, int generation)
    {
        WorkerProcess? process = null;
        string? failure = null;
        try
        {
            // A launch that throws is turned into a failure message naming the executable.
            process = WorkerProcess.Launch(_launch, this, slot, _belowNormalPriority, _jobObject);
        }
        catch (Exception exception)
        {
            failure = "The worker process could not be started (" + _launch.FileName + "): " + exception.Message;
        }
        var effects = new List<Action>();
        var started = false;
        lock (_gate)
        {
            // A launch that finishes after Dispose or after a newer start is not accepted; its
            // process is stopped below.
            if (!_disposed && slot.Generation == generation)
            {
                if (process is null)
                {
                    StartFailedLocked(slot, failure!, null, null, effects);
                }
                else
                {
                    // Set under the lock before Begin, so when the hello arrives OnHello finds
                    // this process in the slot.
                    slot.Process = process;
                    started = true;
                }
            }
        }
        if (started)
        {
            // Begin sends the configuration, and the handshake then arrives through OnHello.
            process!.Begin(_configuration);
        }
        else
        {
            process?.Stop("The worker pool was disposed.");
        }
        RunEffects(effects);
    }

    private void AttemptFailedLocked(
        WorkerSlot slot, PoolJob job, string reason, int? exitCode, string? stderr, List<Action> effects)
    {
        // Example: a crash on the first attempt (Attempts 1) pins the job to a restarting slot and
        // raises Retrying. A crash on the second fails it for good.
        if (job.Attempts < MaxAttempts)
        {
            // The job waits for a fresh worker in the same slot.
            job.FirstFailure = reason;
            // Pinning reserves the slot's next worker for this job: DispatchLocked gives it the
            // pinned job as soon as it is Idle.
            slot.Pinned = job;
            job.PinnedTo = slot;
            StartLocked(slot, effects);
            var first = CreateFailure(job, reason, exitCode, stderr);
            effects.Add(() => Raise(Retrying, first, nameof(Retrying)));
            return;
        }
        // With identical reasons the message says the retry failed the same way; otherwise it
        // gives both, newest first.
        var combined = job.FirstFailure is null || job.FirstFailure == reason
            ? reason + " The retry in a fresh worker failed the same way."
            : reason + " This was the retry in a fresh worker; the first attempt failed too: " + job.FirstFailure;
        FailLocked(job, combined, exitCode, stderr, false, effects);
    }

    private void StartFailedLocked(
        WorkerSlot slot, string reason, int? exitCode, string? stderr, List<Action> effects)
    {
        slot.State = SlotState.Empty;
        slot.Process = null;
        _startFailures++;
        // A retry waiting for this slot can't run, so it fails as a start failure.
        // RecognizeCoreAsync rethrows start failures instead of returning an empty page.
        if (slot.Pinned is { } pinned)
        {
            slot.Pinned = null;
            pinned.PinnedTo = null;
            FailLocked(pinned, reason, exitCode, stderr, true, effects);
        }
        // Two failed starts with no successful handshake between them drain the queues. Background
        // jobs stay queued while the effort is Off, because DequeueLocked isn't allowed to take
        // them.
        if (_startFailures >= MaxConsecutiveStartFailures)
        {
            _startFailures = 0;
            while (DequeueLocked(true, _backgroundEffort != BackgroundEffort.Off) is { } queued)
            {
                FailLocked(queued, reason, exitCode, stderr, true, effects);
            }
        }
        // Dispatch may start workers again for whatever is still queued.
        DispatchLocked(effects);
    }

    private void CompleteLocked(PoolJob job, JobResponse response, List<Action> effects)
    {
        // A worker-reported error counts as failed, is logged, and faults the task with an
        // exception built from that error.
        if (response.Error is { } error)
        {
            _jobsFailed++;
            var failure = CreateFailure(job, JobErrors.Summarize(error), null, error.Detail);
            var exception = JobErrors.ToException(error, failure);
            FinishLocked(job, effects, () =>
            {
                RecordFailure(failure);
                job.Completion.TrySetException(exception);
            });
            return;
        }
        // An OCR failure is counted and logged, but the task still succeeds, so the caller gets
        // the response and its failure reason.
        if (response.OcrFailure is { } ocrFailure)
        {
            _jobsFailed++;
            var failure = CreateFailure(job, ocrFailure, null, null);
            FinishLocked(job, effects, () =>
            {
                RecordFailure(failure);
                job.Completion.TrySetResult(response);
            });
            return;
        }
        _jobsCompleted++;
        FinishLocked(job, effects, () => job.Completion.TrySetResult(response));
    }

    private void FailLocked(
        PoolJob job, string reason, int? exitCode, string? stderr, bool startFailure, List<Action> effects)
    {
        // A job can already be finished, for example after a cancel, so it is neither counted nor
        // completed twice.
        if (job.Finished)
        {
            return;
        }
        _jobsFailed++;
        var failure = CreateFailure(job, reason, exitCode, stderr);
        var exception = new WorkerJobException(failure, startFailure);
        FinishLocked(job, effects, () =>
        {
            RecordFailure(failure);
            job.Completion.TrySetException(exception);
        });
    }

    private static void FinishLocked(PoolJob job, List<Action> effects, Action complete)
    {
        // Set under the lock, so every other path sees the job as done at once, even though its
        // task completes later.
        job.Finished = true;
        var registration = job.Registration;
        effects.Add(() =>
        {
            // The cancellation registration is released before the task completes. A registration
            // not stored yet is released by RunAsync itself.
            registration.Unregister();
            complete();
        });
    }

    private static WorkerFailure CreateFailure(PoolJob job, string reason, int? exitCode, string? stderr)
        => new(DateTime.UtcNow, job.Kind.ToString(), job.SourcePath, job.SourcePageIndex, reason, exitCode, stderr,
            job.Priority, job.Id);

    private void RecordFailure(WorkerFailure failure)
    {
        // Runs inside an effect, so the log write happens outside the lock.
        _failureLog?.Append(failure);
        Raise(Failed, failure, nameof(Failed));
    }

    private void Raise(EventHandler<WorkerFailure>? handler, WorkerFailure failure, string eventName)
    {
        if (handler is null)
        {
            return;
        }
        // Handlers run on the thread pool, not on the thread that completed the job, and
        // exceptions they throw are traced.
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            try
            {
                state.Handler(state.Sender, state.Failure);
            }
            catch (Exception exception)
            {
                Trace.TraceError($"SelsaRel worker pool: a {state.EventName} handler threw: {exception}");
            }
        }, (Handler: handler, Sender: this, Failure: failure, EventName: eventName), preferLocal: false);
    }

    private void ArmTimerLocked(WorkerSlot slot, long jobId, TimeSpan dueAt)
    {
        // TimerJobId ties the firing to this job. The due time is absolute on the pool's clock;
        // the delay passed to the timer is relative.
        slot.TimerJobId = jobId;
        slot.TimerDue = dueAt;
        StartTimerLocked(slot, dueAt - _clock.Now);
    }

    private static void StartTimerLocked(WorkerSlot slot, TimeSpan delay)
        => slot.Timer.Change(delay > TimeSpan.Zero ? delay : TimeSpan.Zero, Timeout.InfiniteTimeSpan);

    private static void DisarmTimerLocked(WorkerSlot slot)
    {
        // Zero matches no job, because ids start at 1.
        slot.TimerJobId = 0;
        slot.Timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private void OnSlotTimer(object? state)
    {
        var slot = (WorkerSlot)state!;
        WorkerProcess process;
        PoolJob job;
        JobWatch? watch;
        string? stopReason = null;
        lock (_gate)
        {
            // Ignores firings for a slot with no job, a different job, no process, or after
            // Dispose.
            if (_disposed || slot.Job is not { } running || running.Id != slot.TimerJobId || slot.Process is null)
            {
                return;
            }
            var now = _clock.Now;
            // If the pool's clock hasn't reached the due time, the timer is re-armed for the
            // remainder instead of acting early.
            if (now < slot.TimerDue)
            {
                StartTimerLocked(slot, slot.TimerDue - now);
                return;
            }
            job = running;
            process = slot.Process;
            // The cancel grace period has run out, so the worker is stopped; OnExited then frees
            // the slot.
            if (job.Canceled)
            {
                stopReason = "The worker didn't stop its cancelled job in time, so it was stopped.";
            }
            else if (job.Watch is not { Starvable: true })
            {
                stopReason = StopReason(WatchdogStep.KillTimedOut, job);
            }
            watch = job.Watch;
        }
        if (stopReason is not null)
        {
            process.Stop(stopReason);
            return;
        }

        // A job that may only be starved of CPU in the background is sampled before it is judged.
        var sample = SampleActivity(process);
        // The state may have changed while sampling, so it is checked again before the watch
        // decides.
        var effects = new List<Action>();
        (string Message, bool Warning)? trace = null;
        lock (_gate)
        {
            if (_disposed || slot.Job != job || slot.Process != process || job.Canceled || job.Watch != watch)
            {
                return;
            }
            // The watch weighs the time and the sample. The kill steps stop the worker; the others
            // continue, possibly with a mode change.
            var step = watch!.Decide(_clock.Now, sample);
            if (step is WatchdogStep.KillTimedOut or WatchdogStep.KillStalled or WatchdogStep.KillSpinning)
            {
                stopReason = StopReason(step, job);
            }
            else
            {
                // A test step may set Testing, and DesiredModeLocked then moves the worker to
                // export mode.
                SetDesiredModeLocked(process, DesiredModeLocked(job), effects);
                if (step is WatchdogStep.StartTest or WatchdogStep.EndTest)
                {
                    trace = DescribeTest(step, job, watch, process);
                }
                // Re-armed at the watch's new deadline.
                ArmTimerLocked(slot, job.Id, watch.Due);
            }
        }
        RunEffects(effects);
        if (trace is { } message)
        {
            if (message.Warning)
            {
                Trace.TraceWarning(message.Message);
            }
            else
            {
                Trace.TraceInformation(message.Message);
            }
        }
        if (stopReason is not null)
        {
            // Stopped after the lock is released and the effects have run; OnExited later reports
            // this reason.
            process.Stop(stopReason);
        }
    }

    private string StopReason(WatchdogStep step, PoolJob job)
    {
        // Messages use the job's own watchdog settings when it has them.
        var settings = job.Watchdog ?? _watchdog;
        return step switch
        {
            WatchdogStep.KillStalled =>
                $"The job made no progress for {Format(settings.Window)} in the background (no CPU time or I/O to speak " +
                $"of), not even at a higher priority for {Format(settings.TestDuration)}, so its worker was stopped (hung).",
            WatchdogStep.KillSpinning =>
                "The job used " + Format(settings.SpinCpu) + " of CPU time without finishing, so its worker was stopped (stuck in a loop).",
            _ => "The job didn't finish within " + Format(settings.Window) + ", so its worker was stopped (hung)."
        };
    }

    private (string Message, bool Warning) DescribeTest(
        WatchdogStep step, PoolJob job, JobWatch watch, WorkerProcess process)
    {
        var path = job.SourcePath;
        // Page indexes are shown 1-based: index 0 appears as "p. 1".
        var where = path is null
            ? ""
            : job.SourcePageIndex is { } pageIndex
                ? string.Create(CultureInfo.InvariantCulture, $" ({Path.GetFileName(path)} p. {pageIndex + 1})")
                : " (" + Path.GetFileName(path) + ")";
        var what = string.Create(CultureInfo.InvariantCulture,
            $"worker {process.ProcessId}'s {job.Kind} job {job.Id}{where}");
        var cpu = watch.LastCpu is { } lastCpu ? Format(lastCpu) : "no";
        var settings = job.Watchdog ?? _watchdog;
        if (step == WatchdogStep.StartTest)
        {
            return ($"SelsaRel worker pool: {what} used {cpu} of CPU time in {Format(settings.Window)} in the " +
                $"background; testing it at below-normal priority for {Format(settings.TestDuration)}.", false);
        }
        // The first starvation case is a warning; later ones are traced as information.
        var first = Interlocked.Exchange(ref _starvationLogged, 1) == 0;
        return ($"SelsaRel worker pool: {what} gained {cpu} of CPU time at below-normal priority, so it was only " +
            "waiting for the CPU in the background and carries on" +
            (first ? " (further cases are traced as information only)." : "."), first);
    }

    private static WorkerCapabilities ToCapabilities(HelloMessage hello)
        => new(hello.TesseractVersion,
            hello.TesseractVersion is not null ? null : hello.OcrError ?? "OCR isn't available.",
            hello.Languages.ToArray());

    private static string Format(TimeSpan span)
    {
        // 90 s prints as "1.5 min", 2.4 s as "2.4 s", and 0.25 s as "250 ms".
        if (span.TotalMinutes >= 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{span.TotalMinutes:0.#} min");
        }
        if (span.TotalSeconds >= 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{span.TotalSeconds:0.#} s");
        }
        return string.Create(CultureInfo.InvariantCulture, $"{span.TotalMilliseconds:0} ms");
    }

    private static void RunEffects(List<Action> effects)
    {
        // Runs the queued actions in order on the calling thread, after _gate is released.
        foreach (var effect in effects)
        {
            effect();
        }
    }

    /// <summary>
    /// How long a combining job may run, scaled by its page count: jobs below
    /// <see cref="CombinePagesPerTimeout"/> pages keep the configured timeout.
    /// </summary>
    internal TimeSpan CombineTimeout(int pages)
        => _jobTimeout * Math.Max(1, (pages + CombinePagesPerTimeout - 1) / CombinePagesPerTimeout);

    /// <summary>Workers the pool runs by default.</summary>
    public static int RecommendedWorkerCount() => RecommendedWorkerCount(multiSessionHost: false);

    /// <summary>
    /// Workers a host runs: a multi-session host runs at most half its physical cores, up to
    /// <see cref="MaxMultiSessionWorkers"/>. Memory decides first everywhere: each worker is allowed
    /// 250 MB of the available memory.
    /// </summary>
    public static int RecommendedWorkerCount(bool multiSessionHost)
        => RecommendedWorkerCount(CpuTopology.Current, SystemResources.AvailablePhysicalMemoryBytes(),
            multiSessionHost);

    /// <summary>
    /// How many workers to start, by available memory and physical cores, between 1 and
    /// <see cref="MaxWorkers"/>.
    /// </summary>
    internal static int RecommendedWorkerCount(
        CpuTopology topology, long availableMemoryBytes, bool multiSessionHost = false)
    {
        // Each worker is allowed 250 MB: 4 GiB available gives 16 workers. Zero or negative memory
        // means unknown, and memory then sets no limit.
        var memoryWorkers = availableMemoryBytes > 0
            ? availableMemoryBytes / (250L * 1024 * 1024)
            : int.MaxValue;
        var count = Math.Min((long)topology.PhysicalCores, memoryWorkers);
        if (multiSessionHost)
        {
            // A multi-session host uses half its physical cores, clamped to 1..8: 16 cores give 8,
            // 6 give 3, 1 gives 1.
            count = Math.Min(count, Math.Clamp(topology.PhysicalCores / 2, 1, MaxMultiSessionWorkers));
        }

        // The result always lies between 1 and MaxWorkers.
        return (int)Math.Clamp(count, 1, MaxWorkers);
    }

    public void Dispose()
    {
        // Under the lock it marks the pool disposed and collects queued, running and pinned jobs
        // and live processes. The slow work runs after the lock is released.
        var rejected = new List<PoolJob>();
        var processes = new List<WorkerProcess>();
        var effects = new List<Action>();
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (var queue in new[] { _exportQueue, _backgroundQueue })
            {
                foreach (var queued in queue)
                {
                    queued.QueueNode = null;
                    rejected.Add(queued);
                }
                queue.Clear();
            }
            foreach (var slot in _slots)
            {
                if (slot.Job is { } outstanding)
                {
                    rejected.Add(outstanding);
                }
                if (slot.Pinned is { } retrying)
                {
                    rejected.Add(retrying);
                }
                if (slot.Process is { } process)
                {
                    processes.Add(process);
                }
                slot.Job = null;
                slot.Pinned = null;
                slot.Process = null;
                slot.State = SlotState.Empty;
                // Bumping the generation makes a launch still in progress stop its new process
                // instead of installing it.
                slot.Generation++;
            }
            foreach (var job in rejected)
            {
                job.Slot = null;
                job.PinnedTo = null;
                // Jobs already finished, such as cancelled ones still in a slot, are skipped.
                if (!job.Finished)
                {
                    FinishLocked(job, effects, () =>
                        job.Completion.TrySetException(new ObjectDisposedException(nameof(WorkerPool))));
                }
            }
        }
        foreach (var slot in _slots)
        {
            // Timers are disposed outside the lock; a callback already running returns early on
            // _disposed.
            slot.Timer.Dispose();
        }
        foreach (var process in processes)
        {
            // Slots no longer hold these processes, so their exit callbacks find no match and
            // return early.
            process.Stop("The worker pool was disposed.");
        }
        if (OperatingSystem.IsWindows())
        {
            _jobObject?.Dispose();
        }
        // Tasks are faulted with ObjectDisposedException before the exit wait below.
        RunEffects(effects);
        foreach (var process in processes)
        {
            // Each worker gets up to 5 s to exit, so Dispose can block for 5 s per worker.
            process.WaitForExit(TimeSpan.FromSeconds(5));
        }
    }
}
