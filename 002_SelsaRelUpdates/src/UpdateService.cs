/*
 * Runs the app's update flow as a lock-guarded state machine (Idle, Checking, Available,
 * Downloading, Ready) that the UI thread, thread-pool work and engine callbacks all touch. A
 * check, whether manual or from a timer tick, goes through CheckNowAsync to RunCheckAsync, which
 * asks the engine with an anti-rollback feed-sequence floor, filters the answer through Evaluate
 * and publishes it. DownloadAsync then fetches the offered package, verifies its signature and
 * moves to Ready. Every state change goes through Update, which compares snapshots and posts
 * PropertyChanged to the UI context, and settings writes and notices also happen only inside posts
 * to that context. Applying comes last, through ScheduleRestartToApply or ApplyOnExitIfReady, and
 * both need a cached Valid verdict and no other open windows.
 */
using System.ComponentModel;
using System.IO;

namespace SelsaRel.Updates;

/// <summary>
/// The update subsystem: the one interface between SelsaRel and its updater. Owns the single update
/// check the app runs, the hourly timer, the remembered state (already notified, last check), the
/// staged package (and adopting one another window downloaded), and the restart / on-exit
/// application. The app only reads its snapshot properties and reacts to <see cref="Notice"/>.
/// </summary>
/// <remarks>
/// <para>
/// A standalone object with no UI dependencies: the caller supplies the UI synchronization context,
/// the engine and the package-signature seam, and property changes and notices arrive on the UI
/// thread as ordinary events.
/// </para>
/// <para>
/// The app gates automatic checks through <c>canCheckNow</c>; a <see cref="UpdateState.Ready"/>
/// state never lets a check start. The update-applied relaunch's arguments come from the app
/// through <see cref="ScheduleRestartToApply"/>.
/// </para>
/// </remarks>
internal sealed class UpdateService : IUpdateService, INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Used by GetRestartBlock when CountOtherWindows returns null, so a count that failed is
    /// reported differently from a known count of open windows.
    /// </summary>
    internal const string OtherWindowsUnknown =
        "SelsaRel couldn't check whether other SelsaRel windows are open. Close any others and try again.";
    /// <summary>
    /// Set as LastError by ScheduleRestartToApply while the background package check is still
    /// running and no verdict is cached yet.
    /// </summary>
    internal const string StillChecking =
        "SelsaRel is still checking the downloaded update's signature. Try again in a moment.";
    /// <summary>
    /// Set as LastError by ScheduleRestartToApply when the finished background check reported
    /// CouldNotCheck, which leaves no cached verdict.
    /// </summary>
    internal const string CouldntCheck =
        "SelsaRel couldn't check the downloaded update's signature just now, so it wasn't installed. Try again in a moment.";
    /// <summary>
    /// Set as LastError by StagedPackageGone when the engine no longer reports a same-major staged
    /// package.
    /// </summary>
    internal const string StagedMissing =
        "The downloaded update isn't on this computer any more. Check for updates again.";

    private readonly IUpdateEngine _engine;
    private readonly IUpdateSettings _settings;
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// The install's own major version; Evaluate and IsSameMajor reject any offer or staged package
    /// whose major differs from it.
    /// </summary>
    private readonly int _major;
    /// <summary>
    /// Derived from CurrentVersion in the constructor; while false, Evaluate treats a prerelease
    /// offer as UpToDate instead of Available.
    /// </summary>
    private readonly bool _prereleaseBuild;
    /// <summary>
    /// Caches verdicts by package path: the restart and exit paths only read Cached verdicts, and
    /// only CheckPackage runs a real check.
    /// </summary>
    private readonly PackageVerdictCache _packages;
    private readonly IAppInstances _instances;
    /// <summary>
    /// Supplies both the clock and the timer, so the due-time arithmetic and the feed-sequence
    /// ceiling both read this provider.
    /// </summary>
    private readonly TimeProvider _time;

    // The state below is guarded by _gate: the snapshot fields, the timer, the in-flight check and
    // download, and the staged state.
    private readonly object _gate = new();
    /// <summary>
    /// Cancelled once by Dispose; the engine check gets its token directly and every download
    /// source is linked to it, so closing the app stops both.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Filled only by RefuseVersion and never cleared, so a refused version stays refused until the
    /// process restarts. The comparison ignores case.
    /// </summary>
    private readonly HashSet<string> _refusedVersions = new(StringComparer.OrdinalIgnoreCase);
    private UpdateState _state = UpdateState.Idle;
    private UpdateOffer? _offer;
    private EngineOffer? _engineOffer;
    private int _percent;
    private string _lastError = "";
    /// <summary>
    /// The shared task every CheckNowAsync caller receives while it is incomplete; after it
    /// completes, the next call replaces it with a new one.
    /// </summary>
    private Task<UpdateCheckOutcome>? _check;
    /// <summary>
    /// Set on every new check and only ever OR-ed up while a check runs, so an automatic check
    /// joined by a manual caller is reported and announced as manual.
    /// </summary>
    private bool _checkIsManual;
    private Task<bool>? _download;
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Incremented on each download start. RunCheckAsync records it at the start of a check and
    /// compares at the end, and a check that spanned a download leaves LastError alone so it
    /// doesn't hide the download's own result.
    /// </summary>
    private int _downloadGeneration;
    private Func<bool>? _canCheckNow;
    private ITimer? _timer;
    /// <summary>
    /// When true, the next timer tick checks at once instead of waiting for UntilNextCheck. It is
    /// cleared when that check starts or when automatic checks are turned off.
    /// </summary>
    private bool _startupCheckPending;
    private Task _packageCheck = Task.CompletedTask;
    /// <summary>
    /// The path of the package _packageCheck is checking; CheckInBackground uses it to join a
    /// running check of the same package instead of starting a second one.
    /// </summary>
    private string? _packageCheckPath;
    /// <summary>
    /// True when the most recent package check returned CouldNotCheck; ScheduleRestartToApply reads
    /// it to choose between CouldntCheck and StillChecking.
    /// </summary>
    private bool _lastCheckCouldNotRun;
    /// <summary>
    /// Non-null once ScheduleRestartToApply succeeded and holds the relaunch arguments;
    /// ApplyOnExitIfReady uses its presence to choose between a restart and a silent apply.
    /// </summary>
    private string[]? _restartRequest;
    /// <summary>
    /// Becomes Restart or OnExit only after the engine accepted the apply request; any value other
    /// than None blocks further apply attempts and makes CancelRestartRequest a no-op.
    /// </summary>
    private ApplyKind _applied;

    // The newest feed sequence any authenticated response has carried in this process: every
    // fetch passes at least this as the minimum, so an older signed feed can't be served again
    // later in the session.
    private long _acceptedFeedSequence;
    /// <summary>
    /// Volatile because many paths read it outside _gate, including the UI posts that drop work
    /// queued before disposal.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Read and written only inside UI-context posts, so it needs no lock; it holds the last
    /// version an Available notice was raised for in this window.
    /// </summary>
    private string? _raisedAvailableVersion;
    /// <summary>
    /// Written only by AutomaticTick; read through LastAutomaticCheck so a caller can await the
    /// check a tick started.
    /// </summary>
    private Task _lastAutomaticCheck = Task.CompletedTask;

    /// <summary>
    /// The background check of a package staged on an earlier run, completed already when there
    /// was none. Internal for the tests.
    /// </summary>
    internal Task StartupCheck { get; } = Task.CompletedTask;

    /// <summary>The running or most recent background package check.</summary>
    internal Task PackageCheck
    {
        // Read under the lock because CheckInBackground replaces the task from other threads.
        get { lock (_gate) return _packageCheck; }
    }

    /// <summary>The check the timer most recently started.</summary>
    internal Task LastAutomaticCheck => Volatile.Read(ref _lastAutomaticCheck);

    /// <summary>
    /// The constructor does the engine's staged-package lookup synchronously. It is the only path
    /// that can start in Ready without a download in this process.
    /// </summary>
    internal UpdateService(IUpdateEngine engine, IUpdateSettings settings, SynchronizationContext uiContext,
        string currentVersion, int majorVersion, IPackageSignatureCheck packageCheck, IAppInstances instances,
        TimeProvider time)
    {
        _engine = engine;
        _settings = settings;
        _ui = uiContext;
        CurrentVersion = currentVersion;
        _major = majorVersion;
        _prereleaseBuild = UpdateVersion.IsPrerelease(currentVersion);
        // A passed-in cache is used as it is, so verdicts can be shared with whoever created it;
        // any other check is wrapped in a new cache.
        _packages = packageCheck as PackageVerdictCache ?? new PackageVerdictCache(packageCheck);
        _instances = instances;
        _time = time;

        // A package staged on an earlier run is ready to apply on this restart; it is checked again
        // in the background.
        var staged = SafeGetStaged();
        // A failed lookup also returns null through SafeGetStaged, so the service simply starts
        // Idle.
        if (staged is null) return;
        // A staged package from another major version is only logged and left where it is; it is
        // neither adopted nor deleted.
        if (!IsSameMajor(staged.Version))
        {
            UpdateLog.Warn($"A staged package of SelsaRel {staged.Version} (another major version) is ignored.");
            return;
        }
        // Single-threaded here (the constructor has not returned, so nothing else can see this
        // yet: the one place in this class that writes the snapshot fields without the lock).
        _state = UpdateState.Ready;
        _offer = new UpdateOffer(staged.Version, staged.PackageBytes, staged.Notes);
        UpdateLog.Info($"SelsaRel {staged.Version} is downloaded and waiting for a restart.");
        // Assigned here only; with no usable staged package the property keeps its default
        // completed task.
        StartupCheck = CheckInBackground(staged);
    }

    /// <summary>Raised on the UI thread whenever a snapshot property changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised on the UI thread when an automatic check brings an update offer the host hasn't
    /// announced yet (at most once per version) or a download is <see cref="UpdateState.Ready"/>.
    /// A manual check's offer raises no notice.
    /// </summary>
    public event EventHandler<UpdateNotice>? Notice;

    /// <summary>The flow stage.</summary>
    public UpdateState State
    {
        get { lock (_gate) return _state; }
    }

    /// <summary>Fixed at <see cref="UpdateUnsupportedReason.None"/>: this build offers Check for Updates.</summary>
    public UpdateUnsupportedReason UnsupportedReason => UpdateUnsupportedReason.None;

    /// <summary>
    /// The update on offer: the checked version, its download size and its release notes;
    /// <see langword="null"/> when nothing is offered or staged.
    /// </summary>
    public UpdateOffer? Offer
    {
        get { lock (_gate) return _offer; }
    }

    /// <summary>0 to 100 during <see cref="UpdateState.Downloading"/>, published in whole
    /// percent.</summary>
    public int DownloadPercent
    {
        get { lock (_gate) return _percent; }
    }

    public string CurrentVersion { get; }

    /// <summary>
    /// The most recent failure in plain language (an engine failure message, or one of this
    /// class's fixed explanations); empty when the last operation succeeded.
    /// </summary>
    public string LastError
    {
        get { lock (_gate) return _lastError; }
    }

    /// <summary>The persisted automatic-check flag.</summary>
    public bool AutoCheckEnabled
    {
        get => _settings.AutoCheckForUpdates;
        set
        {
            // The value is compared before writing, so setting the current value again saves,
            // logs, raises and reschedules nothing.
            if (_disposed || _settings.AutoCheckForUpdates == value) return;
            _settings.AutoCheckForUpdates = value;
            SaveSettings();
            UpdateLog.Info(value ? "Automatic checks turned on." : "Automatic checks turned off.");
            Raise(nameof(AutoCheckEnabled));
            // Turning checks on doesn't restore the pending startup check, so the next tick falls
            // back to UntilNextCheck and honours the last recorded check time.
            if (!value) lock (_gate) _startupCheckPending = false;
            // Turning it on reschedules the next tick soon; turning it off leaves only the hourly
            // tick, which does nothing while checks are off.
            Schedule(value ? UpdateConstants.FirstCheckDelay : TickInterval);
        }
    }

    /// <summary>
    /// Starts the automatic-check timer (idempotent; later calls are ignored). Every tick calls
    /// <paramref name="canCheckNow"/> before a check runs, so the service stops on its own once
    /// the app answers no. The first tick falls <see cref="UpdateConstants.FirstCheckDelay"/>
    /// after this call.
    /// </summary>
    public void StartAutomaticChecks(Func<bool> canCheckNow)
    {
        // The flag is read before taking the lock because its getter reads settings, and settings
        // I/O is kept out of _gate.
        ArgumentNullException.ThrowIfNull(canCheckNow);
        var auto = AutoCheckEnabled;
        // The timer is created stopped; Schedule below sets its first due time. Its callback runs
        // on the thread pool and posts the tick to the UI context.
        lock (_gate)
        {
            // Only the first call stores its delegate; a second StartAutomaticChecks keeps the
            // original one, and a call after Dispose creates no timer.
            if (_disposed || _canCheckNow is not null) return;
            _canCheckNow = canCheckNow;
            // With automatic checks on, the first tick checks without looking at the last check
            // time.
            _startupCheckPending = auto;
            // Infinite due time and period: the timer never fires on its own and only runs when
            // Schedule sets a one-shot due time, which every tick then sets again.
            _timer = _time.CreateTimer(
                _ =>
                {
                    OnTimer();
                },
                null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        Schedule(UpdateConstants.FirstCheckDelay);
    }

    /// <summary>
    /// The one check against the server. Concurrent callers share the running check; a manual
    /// call joins an automatic check rather than starting a second one. While an update is staged
    /// the answer is <see cref="UpdateCheckOutcome.AlreadyReady"/>, and while one is downloading
    /// it is <see cref="UpdateCheckOutcome.Available"/>. Details arrive through
    /// <see cref="Notice"/> and the snapshot properties.
    /// </summary>
    public Task<UpdateCheckOutcome> CheckNowAsync(bool manual,
        CancellationToken cancellationToken = default)
    {
        // This first test avoids the staged-package I/O in AdoptStagedPackage after disposal; the
        // test inside the lock repeats it because Dispose may run in between.
        if (_disposed) return Task.FromResult(UpdateCheckOutcome.Failed);
        // A package another window downloaded since this one last looked is adopted now, so the
        // answer below already knows it.
        AdoptStagedPackage();
        TaskCompletionSource<UpdateCheckOutcome>? owned = null;
        Task<UpdateCheckOutcome> task;
        lock (_gate)
        {
            if (_disposed) return Task.FromResult(UpdateCheckOutcome.Failed);
            // A staged or downloading update short-circuits without contacting the server, so a
            // check can never replace an offer the user has already acted on.
            if (_state == UpdateState.Ready) return Task.FromResult(UpdateCheckOutcome.AlreadyReady);
            if (_state == UpdateState.Downloading) return Task.FromResult(UpdateCheckOutcome.Available);
            if (_check is { IsCompleted: false } running)
            {
                task = running;
                _checkIsManual |= manual; // joins an in-flight automatic check as manual
            }
            else
            {
                // Continuations run asynchronously so completing the task in RunCheckAsync's
                // finally never runs a waiter's code inline on that thread.
                owned = new TaskCompletionSource<UpdateCheckOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
                _check = task = owned.Task;
                _checkIsManual = manual;
            }
        }
        // Started after the lock is released and not awaited, so the engine call's synchronous
        // start never runs under _gate. The floor is read once here, at the check's start.
        if (owned is not null) RunCheckAsync(owned, FeedSequenceFloor());
        // A caller without a cancellable token gets the shared task itself, which only ever
        // completes with a result.
        if (!cancellationToken.CanBeCanceled) return task;
        // Cancelling only abandons the wait; the check itself is never cancelled.
        return StopWaitingOnCancel(task, cancellationToken);
    }

    /// <summary>
    /// Downloads the offered update, one download at a time; resolves <see langword="true"/>
    /// once the package is staged.
    /// </summary>
    public Task<bool> DownloadAsync(CancellationToken cancellationToken = default)
    {
        TaskCompletionSource<bool> completion;
        EngineOffer offer;
        CancellationTokenSource cts;
        UpdateService.Snapshot before, after;
        lock (_gate)
        {
            if (_disposed) return Task.FromResult(false);
            // A staged package counts as a finished download, so a repeat call resolves true at
            // once.
            if (_state == UpdateState.Ready) return Task.FromResult(true);
            // A second caller during a download gets the same task; it never starts a parallel
            // download.
            if (_state == UpdateState.Downloading && _download is not null) return _download;
            // Idle or Checking with no held engine offer has nothing to download, so it resolves
            // false.
            if (_state != UpdateState.Available || _engineOffer is null) return Task.FromResult(false);
            before = Snap();
            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _download = completion.Task;
            offer = _engineOffer;
            // Linked to the dispose lifetime: closing the app cancels the download rather than
            // leaving it pulling the whole package in the background.
            cts = _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _state = UpdateState.Downloading;
            _percent = 0;
            _lastError = "";
            // Marks that a download began; a check that started before this point won't overwrite
            // LastError when it completes.
            _downloadGeneration++;
            after = Snap();
        }
        // Raised after the lock is released because Raise posts to the UI context; the snapshots
        // from inside the lock give the exact change.
        RaiseDifferences(before, after); // Available -> Downloading
        // The caller's token cancels the linked source; if it is already cancelled, the callback
        // runs at once and the download ends through the cancellation path. The registration is
        // released in RunDownloadAsync's finally.
        var registration = cancellationToken.Register(static state => ((CancellationTokenSource)state!).Cancel(), cts);
        // Not awaited: the returned completion task carries the outcome, and every path through
        // RunDownloadAsync resolves it.
        RunDownloadAsync(completion, offer, cts, registration);
        return completion.Task;
    }

    /// <summary>
    /// Cancels an in-flight download; its task resolves <see langword="false"/> and the offer
    /// stands. No-op when nothing is downloading.
    /// </summary>
    public void CancelDownload()
    {
        CancellationTokenSource? cts;
        // Only the reference is read under the lock; Cancel runs outside it so the download's
        // cancellation handling, which takes _gate through Update, can't contend with this caller.
        lock (_gate) cts = _downloadCts;
        // The download may finish between the read and the cancel and dispose its source: that
        // one race is swallowed, nothing else.
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Why <see cref="ScheduleRestartToApply"/> would refuse for other-window reasons: other
    /// windows are open, or they couldn't be counted (<see cref="OtherWindowsUnknown"/>).
    /// <see langword="null"/> when no other window is open.
    /// </summary>
    public RestartBlock? GetRestartBlock()
    {
        // For example, a count of 3 gives the plural message naming 3 windows, 1 gives the
        // singular one, 0 or any negative count gives null, and a failed count gives
        // OtherWindowsUnknown.
        var others = CountOtherWindows();
        return others switch
        {
            null => new RestartBlock(OtherWindowsUnknown),
            <= 0 => null,
            1 => new RestartBlock("Another SelsaRel window is open. Close it first: installing the update " +
                "closes every SelsaRel window, and its unsaved work would be lost."),
            var many => new RestartBlock(
                $"{many} other SelsaRel windows are open. Close them first: installing the update " +
                "closes every SelsaRel window, and their unsaved work would be lost."),
        };
    }

    /// <summary>
    /// Requests that the staged update be applied once this window has closed, then SelsaRel
    /// restarts under the given arguments. Refuses - <c>false</c>, a normal outcome - while another
    /// window is open or the package check hasn't passed; <see cref="LastError"/> then says why
    /// where the block itself doesn't.
    /// </summary>
    public bool ScheduleRestartToApply(IReadOnlyList<string> restartArguments)
    {
        lock (_gate)
        {
            // The state test comes first and is cheap; once the update has been handed to the
            // engine, further requests are refused.
            if (_disposed || _state != UpdateState.Ready || _applied != ApplyKind.None) return false;
        }
        // The window count runs outside the lock because it calls into IAppInstances; its block
        // message is only logged, since the caller can show it through GetRestartBlock.
        var block = GetRestartBlock();
        if (block is not null)
        {
            UpdateLog.Info("Restart to update refused: " + block.Message);
            return false;
        }
        // The staged package is read again from the engine, because it may have been removed since
        // this window entered Ready.
        var staged = StagedSameMajor();
        if (staged is null)
        {
            StagedPackageGone();
            return false;
        }
        // Only the cached verdict is consulted, so this call never blocks on a signature check; a
        // missing entry or CouldNotCheck falls through to the background check below.
        switch (_packages.Cached(staged.PackagePath)?.Verdict)
        {
            case PackageVerdict.Valid:
                // Copied to an array so later changes to the caller's list don't change the
                // relaunch; a null list becomes empty arguments.
                var arguments = (restartArguments ?? []).ToArray();
                lock (_gate) _restartRequest = arguments;
                // Clears an earlier StillChecking or CouldntCheck message once the request
                // succeeds.
                Update(() => _lastError = "");
                UpdateLog.Info($"Restart to update requested: SelsaRel {staged.Version} is applied once " +
                    "this window has closed.");
                return true;
            case PackageVerdict.Invalid:
                // Invalid deletes the package and refuses its version, which also moves the state
                // back to Idle.
                Reject(staged);
                return false;
        }
        bool couldNotRun;
        // CouldntCheck is reported only when the last check finished and couldn't run; while a
        // check is still running the answer is StillChecking.
        lock (_gate) couldNotRun = _lastCheckCouldNotRun && _packageCheck.IsCompleted;
        // Starts a new check, or joins one already running for this path, so a later request can
        // find a cached verdict.
        CheckInBackground(staged);
        UpdateLog.Info("Restart to update refused: the downloaded package's check hasn't finished" +
            (couldNotRun ? " (it couldn't run)." : "."));
        Update(() => _lastError = couldNotRun ? CouldntCheck : StillChecking);
        return false;
    }

    /// <summary>
    /// Undoes <see cref="ScheduleRestartToApply"/> when its window didn't actually close
    /// (otherwise a later exit would silently apply and relaunch). No-op once applied.
    /// </summary>
    public void CancelRestartRequest()
    {
        bool had;
        lock (_gate)
        {
            // Once the engine has taken the apply request, clearing the arguments would change
            // nothing.
            if (_applied != ApplyKind.None) return; // nothing left to undo
            had = _restartRequest is not null;
            _restartRequest = null;
        }
        if (had) UpdateLog.Info("Restart to update cancelled (the window didn't close); the update stays staged.");
    }

    /// <summary>
    /// The service's half of app exit: if a checked package is staged and no other window is
    /// open, has the engine apply it after exit, restarting SelsaRel when a restart was requested.
    /// Never blocks the exit: a package whose check hasn't finished, or other windows still open
    /// or uncountable, leave the package staged, and every failure is logged and swallowed, so
    /// closing SelsaRel always completes.
    /// </summary>
    public void ApplyOnExitIfReady()
    {
        string[]? restartRequest;
        UpdateState state;
        lock (_gate)
        {
            // Applying happens at most once per process; a second exit call finds _applied set and
            // returns.
            if (_applied != ApplyKind.None) return;
            restartRequest = _restartRequest;
            state = _state;
        }
        // A partial download is never applied, even if an older package is still staged.
        if (state == UpdateState.Downloading)
        {
            UpdateLog.Info("A download was still running at exit: nothing is applied.");
            return;
        }
        // Looked up again from the engine, so a package adopted from another window is applied
        // too, provided its verdict is cached.
        var staged = StagedSameMajor();
        if (staged is null)
        {
            // Warns only when this window believed something was staged or requested; an ordinary
            // exit with nothing staged logs nothing.
            if (state == UpdateState.Ready || restartRequest is not null)
                UpdateLog.Warn("The staged update isn't there any more; nothing to apply.");
            return;
        }
        // Any cached verdict other than Valid, CouldNotCheck included, goes to Reject here, which
        // deletes the package and refuses its version.
        switch (_packages.Cached(staged.PackagePath))
        {
            case null: // the background check hasn't returned yet
                UpdateLog.Info($"SelsaRel {staged.Version} isn't applied at this exit: its package check " +
                    "hasn't finished. It stays staged.");
                return;
            case { Verdict: not PackageVerdict.Valid }:
                Reject(staged);
                return;
        }
        var others = CountOtherWindows();
        // Both an unknown count (null) and any non-zero count keep the package staged for the last
        // window to apply.
        if (others != 0)
        {
            UpdateLog.Info($"SelsaRel {staged.Version} stays staged: " +
                (others is null ? "the other SelsaRel windows couldn't be counted." : others + " other SelsaRel window(s) still open.") +
                " It is applied when the last window closes.");
            return;
        }
        try
        {
            // The two flags are complementary: with no restart request the engine applies
            // silently, and with one it restarts under the stored arguments.
            _engine.ApplyAfterExit(staged, restartRequest is null, restartRequest is not null,
                restartRequest ?? []);
            // Recorded only after the engine call returns, so a throw leaves None and a later exit
            // call may try again.
            lock (_gate) _applied = restartRequest is not null ? ApplyKind.Restart : ApplyKind.OnExit;
            UpdateLog.Info(restartRequest is not null
                ? $"SelsaRel {staged.Version} is applied now that this window has closed; SelsaRel then starts again."
                : $"SelsaRel {staged.Version} is applied silently after SelsaRel exits.");
        }
        catch (Exception failure) // exit path: log and continue, the package stays staged
        {
            UpdateLog.Error("Velopack's updater couldn't be started; the update stays staged", failure);
        }
    }

    public void Dispose()
    {
        ITimer? timer;
        lock (_gate)
        {
            // Idempotent: only the first call cancels the work and disposes the timer and engine.
            if (_disposed) return;
            _disposed = true;
            timer = _timer;
            _timer = null;
        }
        // Disposed outside the lock; a tick already queued to the UI context still finds _disposed
        // set and returns.
        timer?.Dispose();
        // A download still running is cancelled; the lifetime source itself is not disposed here,
        // as running work may still link to it.
        try { _lifetime.Cancel(); }
        catch (AggregateException failure) // a callback of the host's registration threw
        { UpdateLog.Warn("Cancelling the update work at shutdown failed", failure); }
        // The engine is disposed here, after its work has been cancelled.
        _engine.Dispose();
    }

    // --- the check ---

    private async Task RunCheckAsync(TaskCompletionSource<UpdateCheckOutcome> completion,
        long feedSequenceFloor)
    {
        UpdateCheckOutcome outcome = UpdateCheckOutcome.Failed;
        try
        {
            // Captured inside the first Update so it is read under _gate together with the state
            // change.
            int generation = 0;
            // Remember which download generation this check started in; an idle service shows
            // Checking.
            Update(() =>
            {
                generation = _downloadGeneration;
                // Only an Idle service shows Checking; an Available one keeps showing its offer
                // while the re-check runs.
                if (_state == UpdateState.Idle) _state = UpdateState.Checking;
            });
            var error = "";
            EngineOffer? offer = null;
            long? sequence = null;
            try
            {
                // Only the lifetime token reaches the engine, so a caller's cancellation never
                // stops the shared check, but Dispose does.
                var result = await _engine.CheckAsync(feedSequenceFloor, _lifetime.Token).ConfigureAwait(false);
                // The accepted sequence is remembered (and persisted) whatever the answer means.
                sequence = RememberFeedSequence(result.FeedSequence);
                (outcome, error, offer) = Evaluate(result);
            }
            catch (Exception failure)
            {
                (outcome, error) = UpdateErrors.ForCheck(failure);
                // A check that failed because Dispose cancelled it is reported as Failed and not
                // logged as a failure.
                if (_disposed)
                {
                    // Quitting cancelled the check; there is nobody left to tell.
                    outcome = UpdateCheckOutcome.Failed;
                }
                else UpdateLog.Warn($"The update check failed ({outcome})", failure);
            }

            // Publish the result, unless a download started or a package was staged while the
            // check ran: that state stands.
            bool manual = false, superseded = false;
            // One Update computes the final state and raises only the properties that actually
            // changed.
            Update(() =>
            {
                manual = _checkIsManual;
                // A download started or a package staged during the check keeps its state; the
                // check's result is then only logged and recorded.
                superseded = _state is UpdateState.Downloading or UpdateState.Ready;
                if (superseded) return;
                var generationChanged = _downloadGeneration != generation;
                switch (outcome)
                {
                    case UpdateCheckOutcome.Available:
                        _state = UpdateState.Available;
                        _engineOffer = offer;
                        _offer = ToOffer(offer!);
                        // The error is cleared only when no download began during the check,
                        // because a download's own error or success is newer than this check.
                        if (!generationChanged) _lastError = "";
                        break;
                    case UpdateCheckOutcome.UpToDate:
                        _state = UpdateState.Idle;
                        _engineOffer = null;
                        _offer = null;
                        if (!generationChanged) _lastError = "";
                        break;
                    default:
                        // A failed or refused check: an earlier offer stands, and the error is
                        // kept unless a download ran meanwhile.
                        _state = _engineOffer is not null ? UpdateState.Available : UpdateState.Idle;
                        if (error.Length > 0 && !generationChanged) _lastError = error;
                        break;
                }
            });
            UpdateLog.Info($"{(manual ? "Manual" : "Automatic")} update check: {outcome}" +
                (offer is not null ? $" (SelsaRel {offer.Version}, {offer.DownloadBytes:N0} bytes)." : "."));

            // A superseded check passes no version, so it records its time and sequence but raises
            // no Available notice.
            if (!_disposed) AfterCheck(outcome, superseded ? null : offer?.Version, manual, sequence);
        }
        catch (Exception failure)
        {
            UpdateLog.Error("The update check failed unexpectedly", failure);
            // The outer catch also covers failures in Update and AfterCheck, so the shared task
            // still resolves, as Failed.
            outcome = UpdateCheckOutcome.Failed;
        }
        finally
        {
            // Every path resolves the shared check task.
            completion.TrySetResult(outcome);
        }
    }

    /// <summary>Maps the engine's report onto the facade's terms, rejecting a wrong-major offer.</summary>
    private (UpdateCheckOutcome Outcome, string Error, EngineOffer? Offer) Evaluate(EngineCheckResult result)
    {
        var offer = result.Offer;
        if (offer is null)
        {
            // A major this install doesn't carry surfaces as IgnoredVersion, not as "no update".
            var seen = result.IgnoredVersion;
            // For example, an engine result with no offer but IgnoredVersion set becomes Refused
            // with a message, while one with neither is UpToDate with no error.
            return seen is null
                ? (UpdateCheckOutcome.UpToDate, "", null)
                : (UpdateCheckOutcome.Refused, $"The update server offered SelsaRel {seen}, a new major " +
                    "version this licence doesn't cover, so it was ignored.", null);
        }
        // Only this install's major line, and prereleases only in a prerelease build, are ever a
        // valid update.
        if (!UpdateVersion.TryGetMajor(offer.Version, out var offeredMajor))
        {
            UpdateLog.Warn($"The feed offers a release with an unreadable version \"{offer.Version}\"; it is ignored.");
            return (UpdateCheckOutcome.Refused, "The update server offered a release SelsaRel couldn't " +
                "read, so it was ignored.", null);
        }
        if (offeredMajor != _major)
        {
            UpdateLog.Warn(
                $"The feed offers SelsaRel {offer.Version}, another major version; it is ignored (this is {_major}.x).");
            return (UpdateCheckOutcome.Refused, $"The update server offered SelsaRel {offer.Version}, a new " +
                "major version this licence doesn't cover, so it was ignored.", null);
        }
        // A prerelease is silently UpToDate for a release build, so a normal check shows no error
        // for it.
        if (UpdateVersion.IsPrerelease(offer.Version) && !_prereleaseBuild)
        {
            UpdateLog.Info($"The feed offers SelsaRel {offer.Version}, a prerelease; a release build ignores it.");
            return (UpdateCheckOutcome.UpToDate, "", null);
        }
        bool refused;
        // Read under the lock because RefuseVersion adds to the set from download and
        // package-check threads.
        lock (_gate) refused = _refusedVersions.Contains(offer.Version);
        return refused
            ? (UpdateCheckOutcome.Refused, $"SelsaRel {offer.Version} failed its signature check, so it " +
                "isn't offered again until SelsaRel restarts.", null)
            : (UpdateCheckOutcome.Available, "", offer);
    }

    /// <summary>
    /// Records the finished check (its time and the accepted feed sequence) on the UI thread, then
    /// announces a new offer: an automatic check raises the Available notice at most once per
    /// version and window, a manual check only marks the version as notified.
    /// </summary>
    private void AfterCheck(UpdateCheckOutcome outcome, string? offeredVersion, bool manual, long? feedSequence)
    {
        // The last-check time is stamped when the check finishes, not when it started.
        var finishedUtc = _time.GetUtcNow().UtcDateTime;
        _ui.Post(_ =>
        {
            if (_disposed) return; // no settings, no notices during shutdown
            var raiseAvailable = false;
            _settings.LastUpdateCheckUtc = finishedUtc;
            // Recorded when a response was authenticated, whether or not it offered anything: it
            // is the anti-rollback floor for the next fetch.
            if (feedSequence is { } recorded) _settings.RecordFeedSequence(_engine.Channel, recorded);
            // Only a version newer than the last notified one qualifies: with 2.3.0 last notified,
            // an offer of 2.3.0 raises nothing and 2.4.0 continues.
            if (outcome == UpdateCheckOutcome.Available && offeredVersion is not null &&
                !UpdateVersion.AtOrBefore(offeredVersion, _settings.LastNotifiedUpdateVersion))
            {
                // A manual answer commits the persisted flag at once; an automatic notice commits
                // it only later, when the host calls MarkNoticeShown.
                if (manual)
                {
                    // the manual check's own answer is the announcement; it must not repeat on the
                    // next launch
                    _settings.LastNotifiedUpdateVersion = offeredVersion;
                }
                else if (!string.Equals(offeredVersion, _raisedAvailableVersion, StringComparison.OrdinalIgnoreCase))
                {
                    // Remembered only in this window, so a notice the host hasn't yet confirmed is
                    // shown again after the next launch.
                    _raisedAvailableVersion = offeredVersion; // announced at most once per window
                    raiseAvailable = true;
                }
            }
            // Saved even without a notice, because the last-check time and feed sequence changed.
            SaveSettings();
            // Raised after saving, so a handler sees settings that already include this check.
            if (raiseAvailable) Notice?.Invoke(this, new UpdateNotice(UpdateNoticeKind.Available, offeredVersion!));
        }, null);
    }

    public void MarkNoticeShown(UpdateNotice notice)
    {
        // only the Available kind has a flag to commit
        if (notice.Kind != UpdateNoticeKind.Available) return;
        _ui.Post(_ =>
        {
            // Never moves the flag backwards: a notice for 2.3.0 after 2.4.0 was recorded leaves
            // 2.4.0.
            if (_disposed || UpdateVersion.AtOrBefore(notice.Version, _settings.LastNotifiedUpdateVersion)) return;
            _settings.LastNotifiedUpdateVersion = notice.Version;
            SaveSettings();
        }, null);
    }

    /// <summary>
    /// The sequence floor for the next fetch: the newest this process accepted or the persisted
    /// one from any earlier run, whichever is larger.
    /// </summary>
    private long FeedSequenceFloor()
    {
        // For example, 1000 accepted in this process and 1200 persisted from an earlier run give a
        // floor of 1200.
        var floor = Interlocked.Read(ref _acceptedFeedSequence);
        try { floor = Math.Max(floor, _settings.GetFeedSequence(_engine.Channel)); }
        // An unreadable settings value falls back to the in-process floor: log and carry on.
        catch (Exception failure) { UpdateLog.Warn("The accepted feed sequence couldn't be read from the settings", failure); }
        return floor;
    }

    /// <summary>
    /// Advances the remembered sequence when <paramref name="accepted"/> is newer (persisted by
    /// the caller's post) and returns the value, capped for a signature far ahead of the clock
    /// (logged here).
    /// </summary>
    private long? RememberFeedSequence(long? accepted)
    {
        // A response without a sequence leaves the floor untouched and returns null, so AfterCheck
        // records nothing.
        if (accepted is not { } sequence) return null;
        // The sequence is compared with Unix seconds, so it is treated as a signing time in
        // seconds.
        var ceiling = _time.GetUtcNow().ToUnixTimeSeconds() + (long)MaxFeedSequenceAhead.TotalSeconds;
        if (sequence > ceiling)
        {
            UpdateLog.Warn(
                $"The feed was signed at {sequence}, more than a day ahead of this computer's clock; it is remembered as {ceiling}.");
            // For example, a clock at 1,000,000 seconds puts the ceiling at 1,086,400, so a
            // sequence of 1,200,000 is remembered as 1,086,400.
            sequence = ceiling;
        }
        long seen;
        // A compare-and-swap loop keeps the field at the maximum when two checks finish together;
        // a lower value leaves it unchanged.
        do
        {
            seen = Interlocked.Read(ref _acceptedFeedSequence);
            if (seen >= sequence) break;
        }
        while (Interlocked.CompareExchange(ref _acceptedFeedSequence, sequence, seen) != seen);
        // Returns this response's sequence, capped, even when the in-process maximum is higher.
        return sequence;
    }

    // --- the download ---

    private async Task RunDownloadAsync(TaskCompletionSource<bool> completion, EngineOffer offer,
        CancellationTokenSource cts, CancellationTokenRegistration registration)
    {
        var ready = false;
        try
        {
            UpdateLog.Info($"Downloading SelsaRel {offer.Version} ({offer.DownloadBytes:N0} bytes).");
            // Progress arrives through OnProgress on the engine's threads.
            await _engine.DownloadAsync(offer, OnProgress, cts.Token).ConfigureAwait(false);
            // The downloaded package's own signature check runs before it counts as staged.
            var staged = _engine.GetStaged();
            // The engine must report the version just downloaded as staged; otherwise the
            // IOException becomes an ordinary download error.
            if (staged is null || !UpdateVersion.Same(staged.Version, offer.Version))
                throw new IOException($"the downloaded SelsaRel {offer.Version} isn't among the staged packages.");
            // The signature check runs on the thread pool and its verdict is cached, so the later
            // restart paths can apply without checking again.
            var check = await Task.Run(() => CheckPackage(staged)).ConfigureAwait(false);
            if (check.Verdict == PackageVerdict.Invalid)
            {
                Reject(staged);
                // Leaves ready false; RefuseVersion has already moved the state to Idle, so the
                // cancel and error handlers below don't run.
                return;
            }
            // CouldNotCheck still enters Ready, but with the flag set, so ScheduleRestartToApply
            // answers CouldntCheck until a background check passes.
            if (check.Verdict == PackageVerdict.CouldNotCheck)
            {
                // Nothing proved it clean (the check couldn't run). It's still staged: the next
                // Restart to update tries the check again and only then applies.
                UpdateLog.Warn($"The downloaded package couldn't be checked yet ({check.Detail}); it is " +
                    "checked again before it is applied.");
            }
            Update(() =>
            {
                _state = UpdateState.Ready;
                _percent = 100;
                _lastError = "";
                _lastCheckCouldNotRun = check.Verdict == PackageVerdict.CouldNotCheck;
            });
            ready = true;
            UpdateLog.Info($"SelsaRel {offer.Version} is downloaded and staged: applied on Restart now, or " +
                "when the last window closes.");
            // Posted after the state is Ready, so a handler reading State sees Ready.
            _ui.Post(_ =>
            {
                if (_disposed) return; // no notices during shutdown
                Notice?.Invoke(this, new UpdateNotice(UpdateNoticeKind.Ready, offer.Version));
            }, null);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            UpdateLog.Info(_disposed ? "The download stopped: SelsaRel is closing." : "The download was cancelled.");
            Update(() =>
            {
                // Guarded because RefuseVersion may already have left Downloading; the offer is
                // kept so the user can start again.
                if (_state != UpdateState.Downloading) return;
                _state = UpdateState.Available;
                _percent = 0;
            });
        }
        catch (UpdateEngineException failure) when (failure.Reason == UpdateEngineFailure.PackageRejected)
        {
            // the engine refused the downloaded package: its version isn't offered again in this
            // process
            UpdateLog.Warn($"The download of SelsaRel {offer.Version} failed its package check", failure);
            // The engine's rejection refuses the version and clears the offer without deleting a
            // file here.
            RefuseVersion(offer.Version);
        }
        catch (Exception failure) // any other download failure is a user message, never a crash
        {
            var error = UpdateErrors.ForDownload(failure);
            UpdateLog.Warn($"Downloading the update failed: {error}", failure);
            Update(() =>
            {
                // The error is shown and the offer kept unless another path already changed the
                // state.
                if (_state != UpdateState.Downloading) return;
                _state = UpdateState.Available;
                _percent = 0;
                _lastError = error;
            });
        }
        finally
        {
            // The registration is released before the source is disposed, so the caller's token
            // can no longer cancel a disposed source.
            registration.Dispose();
            lock (_gate)
            {
                // Cleared only if no newer download has replaced the source, and always before
                // Dispose, so CancelDownload's race is narrow.
                if (_downloadCts == cts) _downloadCts = null;
            }
            cts.Dispose();
            // TrySetResult because every path, including the early return after a rejection, ends
            // here.
            completion.TrySetResult(ready);
        }
    }

    /// <summary>Publishes percent progress (engine callbacks, background thread).</summary>
    private void OnProgress(int percent)
    {
        // Clamped so an engine reporting out of range, for example 105, shows 100.
        percent = Math.Clamp(percent, 0, 100);
        bool raise;
        lock (_gate)
        {
            // Progress after the state left Downloading, such as a late callback after
            // cancellation, is ignored, and an unchanged percent raises nothing.
            raise = _state == UpdateState.Downloading && _percent != percent;
            if (raise) _percent = percent;
        }
        if (raise) Raise(nameof(DownloadPercent));
    }

    // --- applying ---

    /// <summary>
    /// Adopts a same-major package another SelsaRel window has staged: this window then shows it
    /// as ready and checks it in the background before it can be applied.
    /// </summary>
    private void AdoptStagedPackage()
    {
        lock (_gate)
        {
            // The state is tested first, so a busy or staged window doesn't do the engine lookup.
            if (_disposed || _state is not (UpdateState.Idle or UpdateState.Available)) return;
        }
        // The lookup runs outside the lock because it calls into the engine.
        var staged = StagedSameMajor();
        if (staged is null) return;
        var adopted = false;
        Update(() =>
        {
            // Tested again under the lock because the state may have changed during the lookup; a
            // refused version is never adopted, even if its file couldn't be deleted.
            if (_state is not (UpdateState.Idle or UpdateState.Available) ||
                _refusedVersions.Contains(staged.Version)) return;
            _state = UpdateState.Ready;
            _offer = new UpdateOffer(staged.Version, staged.PackageBytes, staged.Notes);
            _lastError = "";
            adopted = true;
        });
        if (!adopted) return;
        UpdateLog.Info($"SelsaRel {staged.Version} was downloaded by another SelsaRel window; it is checked " +
            "and then applied on Restart now or when the last window closes.");
        // Ready is shown at once, but applying waits for this background verdict.
        CheckInBackground(staged);
    }

    /// <summary>
    /// Checks the package this window will apply on a thread-pool thread; the verdict is cached
    /// for the restart paths. A rejected package is already deleted and its version refused when
    /// the task completes. One check runs per package at a time; a second call for the same
    /// package returns the running one.
    /// </summary>
    private Task CheckInBackground(StagedRelease staged)
    {
        lock (_gate)
        {
            // A check for the same path, compared case-insensitively, is joined; a different path
            // starts a new check and replaces the tracked task.
            if (!_packageCheck.IsCompleted && string.Equals(_packageCheckPath, staged.PackagePath,
                StringComparison.OrdinalIgnoreCase)) return _packageCheck;
            _packageCheckPath = staged.PackagePath;
            return _packageCheck = Task.Run(() =>
            {
                var result = CheckPackage(staged);
                // Recorded before a failure turns into a Reject call below.
                lock (_gate) _lastCheckCouldNotRun = result.Verdict == PackageVerdict.CouldNotCheck;
                // Reject runs before the task completes, so awaiting PackageCheck sees the package
                // already deleted and refused.
                if (result.Verdict == PackageVerdict.Invalid) Reject(staged);
            });
        }
    }

    /// <summary>
    /// Deletes a package that failed the signature check and stops offering its version. Left in
    /// place, the next launch would find it staged and offer it again.
    /// </summary>
    private void Reject(StagedRelease staged)
    {
        // A deletion failure is only logged; the version is still refused below, so this process
        // won't offer it again.
        try { File.Delete(staged.PackagePath); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { UpdateLog.Warn($"The rejected package {staged.PackagePath} couldn't be deleted", failure); }

        UpdateLog.Warn($"SelsaRel {staged.Version} was rejected and deleted; it isn't offered again until " +
            "SelsaRel restarts.");
        RefuseVersion(staged.Version);
    }

    /// <summary>
    /// Clears every ready-state surface for a version this process never offers again: a package
    /// that failed the signature check, or one the engine rejected.
    /// </summary>
    private void RefuseVersion(string version)
    {
        Update(() =>
        {
            // Added under _gate together with the state reset, so AdoptStagedPackage and Evaluate
            // see the refusal atomically.
            _refusedVersions.Add(version);
            _state = UpdateState.Idle;
            _offer = null;
            _engineOffer = null;
            _percent = 0;
            // A pending restart request is dropped as well, so a later exit can't act on it.
            _restartRequest = null;
            _lastCheckCouldNotRun = false;
            _lastError = $"SelsaRel {version} was downloaded, but it isn't signed by Northwind Traders, " +
                "so it wasn't installed and the download was deleted.";
        });
    }

    private void StagedPackageGone()
    {
        UpdateLog.Warn("The staged update isn't there any more; nothing to apply.");
        Update(() =>
        {
            // Falls back to Available when the engine offer from an earlier check is still held,
            // so the user can download again.
            _state = _engineOffer is not null ? UpdateState.Available : UpdateState.Idle;
            if (_engineOffer is null) _offer = null;
            _percent = 0;
            _restartRequest = null;
            _lastError = StagedMissing;
        });
    }

    /// <summary>This build's verdict of the package, logged.</summary>
    private PackageCheckResult CheckPackage(StagedRelease staged)
    {
        var result = _packages.Check(staged.PackagePath);
        var line = $"Package check of {Path.GetFileName(staged.PackagePath)}: {result.Verdict}, {result.Detail}.";
        // A Valid result is logged as information; any other verdict as a warning.
        if (result.Verdict == PackageVerdict.Valid) UpdateLog.Info(line);
        else UpdateLog.Warn(line);
        return result;
    }

    // --- the hourly timer ---

    private void OnTimer()
    {
        // The timer fires on the thread pool; the tick's work runs on the UI thread.
        if (_disposed) return;
        // Posted to the UI context, where AutomaticTick reads settings and calls canCheckNow.
        _ui.Post(_ => AutomaticTick(), null);
    }

    private void AutomaticTick()
    {
        if (_disposed) return; // a tick queued by the timer before dispose
        // Adopting first means a package staged by another window turns this tick into the Ready
        // branch below.
        AdoptStagedPackage();
        bool enabled = AutoCheckEnabled;
        Func<bool>? canCheckNow;
        UpdateState state;
        bool busy, startupPending;
        lock (_gate)
        {
            // Also consumed here, so turning checks on again later waits for the regular interval.
            if (!enabled) _startupCheckPending = false; // the startup check is consumed by turning it off
            canCheckNow = _canCheckNow;
            state = _state;
            busy = _check is { IsCompleted: false };
            startupPending = _startupCheckPending;
        }

        // A staged update is never re-checked on a timer: the on-exit path applies it at the
        // next exit.
        if (!enabled || state == UpdateState.Ready)
        {
            Schedule(TickInterval);
            return;
        }
        // A pending startup check is due now; otherwise the wait follows the last recorded check
        // time.
        var due = startupPending ? TimeSpan.Zero : UntilNextCheck();
        if (due > TimeSpan.Zero)
        {
            // Capped at the hourly tick: a check due in 3 hours wakes after 1 hour, one due in 20
            // minutes wakes at 20 minutes.
            Schedule(due < TickInterval ? due : TickInterval);
            return;
        }
        bool proceed;
        // A canCheckNow that throws or is missing counts as no.
        try { proceed = canCheckNow?.Invoke() == true; }
        catch (Exception failure)
        {
            UpdateLog.Warn("The app couldn't say whether an update check may run now", failure);
            proceed = false;
        }
        // A refusal, a running check or a download retries in 10 minutes instead of an hour.
        if (!proceed || busy || state == UpdateState.Downloading)
        {
            Schedule(SkippedCheckRetry);
            return;
        }
        lock (_gate) _startupCheckPending = false; // the startup check fired (or came due)
        // The next tick is scheduled before the check starts; the check's finished time then moves
        // UntilNextCheck forward.
        Schedule(TickInterval);
        Volatile.Write(ref _lastAutomaticCheck, CheckNowAsync(manual: false));
    }

    /// <summary>
    /// How long until the next check is due: zero when overdue, when the clock went backwards,
    /// or when no check is recorded yet.
    /// </summary>
    private TimeSpan UntilNextCheck()
    {
        // With no check recorded, the next one is due at once.
        if (_settings.LastUpdateCheckUtc is not { } last) return TimeSpan.Zero;
        // The stored time is treated as UTC whatever its Kind, so the subtraction doesn't apply a
        // local-time offset.
        var elapsed = _time.GetUtcNow() - new DateTimeOffset(DateTime.SpecifyKind(last, DateTimeKind.Utc));
        // A last check recorded 10 minutes in the future gives a negative elapsed time, so the
        // check is due at once rather than waiting past a full interval.
        return elapsed < TimeSpan.Zero || elapsed >= UpdateConstants.CheckInterval
            ? TimeSpan.Zero
            : UpdateConstants.CheckInterval - elapsed;
    }

    private void Schedule(TimeSpan due)
    {
        lock (_gate)
        {
            // Under the lock together with the timer reference, so no Change call reaches a timer
            // Dispose has taken.
            if (_disposed) return;
            // Null before StartAutomaticChecks and after Dispose.
            if (_timer is { } timer) timer.Change(due, Timeout.InfiniteTimeSpan);
        }
    }

    private void SaveSettings()
    {
        // A failed save (I/O, permissions) is logged and otherwise ignored.
        try { _settings.Save(); }
        catch (Exception failure) { UpdateLog.Warn("Saving the update settings failed", failure); }
    }

    // --- shared helpers ---

    /// <summary>Waits for a running check without ever cancelling it; gives up on cancellation.</summary>
    private static async Task<UpdateCheckOutcome> StopWaitingOnCancel(Task<UpdateCheckOutcome> check,
        CancellationToken cancellationToken)
    {
        // WaitAsync only stops the waiting; the shared check runs on and still publishes its
        // result.
        try { return await check.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { return UpdateCheckOutcome.Failed; }
    }

    /// <summary>
    /// The other open SelsaRel windows, or <see langword="null"/> when they couldn't be counted:
    /// the restart paths distinguish the two because the user's fix differs.
    /// </summary>
    private int? CountOtherWindows()
    {
        // Any exception becomes null, which both restart paths read as "couldn't count" and refuse
        // to apply.
        try { return _instances.CountOtherWindows(); }
        catch (Exception failure)
        {
            UpdateLog.Warn("The other SelsaRel windows couldn't be counted", failure);
            return null;
        }
    }

    /// <summary>The staged package when its version is this install's own major, else <see langword="null"/>.</summary>
    private StagedRelease? StagedSameMajor()
    {
        var staged = SafeGetStaged();
        // An unreadable version fails IsSameMajor, so such a package is treated as absent.
        return staged is not null && IsSameMajor(staged.Version) ? staged : null;
    }

    /// <summary>The staged release, or <see langword="null"/> when inspecting it failed (logged).</summary>
    private StagedRelease? SafeGetStaged()
    {
        // A failing engine lookup is logged and becomes null, which callers treat as nothing
        // staged.
        try { return _engine.GetStaged(); }
        catch (Exception failure)
        {
            UpdateLog.Warn("The staged update couldn't be read", failure);
            return null;
        }
    }

    private bool IsSameMajor(string version) =>
        UpdateVersion.TryGetMajor(version, out var major) && major == _major;

    private static UpdateOffer ToOffer(EngineOffer offer) =>
        new(offer.Version, offer.DownloadBytes, offer.Notes);

    /// <summary>A copy of the snapshot fields; callers hold <c>_gate</c>.</summary>
    private Snapshot Snap() => new(_state, _offer, _percent, _lastError);

    /// <summary>
    /// Applies a state change under the lock, then raises <see cref="PropertyChanged"/> through
    /// the UI context for whatever snapshot fields actually differ (so no change, no events).
    /// </summary>
    private void Update(Action change)
    {
        // The change runs under _gate, so it must not block or call out; the events are posted
        // after the lock is released.
        Snapshot before, after;
        lock (_gate)
        {
            before = Snap();
            change();
            after = Snap();
        }
        RaiseDifferences(before, after);
    }

    private void RaiseDifferences(Snapshot before, Snapshot after)
    {
        var names = new List<string>(4);
        if (before.State != after.State) names.Add(nameof(State));
        // The reference test is a shortcut; Equals then decides for distinct instances, so
        // replacing an offer with an equal one raises nothing.
        if (!ReferenceEquals(before.Offer, after.Offer) && !Equals(before.Offer, after.Offer))
            names.Add(nameof(Offer));
        if (before.Percent != after.Percent) names.Add(nameof(DownloadPercent));
        if (!string.Equals(before.LastError, after.LastError, StringComparison.Ordinal))
            names.Add(nameof(LastError));
        // With no difference the array is empty and Raise posts nothing.
        Raise(names.ToArray());
    }

    /// <summary>Posts one or more property names to the UI thread for the changed fields.</summary>
    private void Raise(params string[] names)
    {
        // Tested before posting and again on the UI thread, so no event reaches handlers after
        // Dispose, even one posted just before it.
        if (names.Length == 0 || _disposed) return;
        _ui.Post(_ =>
        {
            if (_disposed) return;
            foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }, null);
    }

    /// <summary>
    /// The delay used when canCheckNow said no, a check was running or a download was in progress.
    /// </summary>
    internal static readonly TimeSpan SkippedCheckRetry = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The period AutomaticTick reschedules itself with when no check comes due sooner.
    /// </summary>
    internal static readonly TimeSpan TickInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// How far into the future a feed signature's timestamp may sit before it is capped for
    /// remembering (a clock that jumped forward).
    /// </summary>
    internal static readonly TimeSpan MaxFeedSequenceAhead = TimeSpan.FromDays(1);

    /// <summary>The state surface, copied whole so a change of any field is one comparison.</summary>
    private readonly record struct Snapshot(
        UpdateState State,
        UpdateOffer? Offer,
        int Percent,
        string LastError);

    /// <summary>
    /// None allows applying; Restart and OnExit record that the engine accepted the apply and which
    /// way it runs.
    /// </summary>
    private enum ApplyKind
    {
        None,
        Restart,
        OnExit,
    }
}
