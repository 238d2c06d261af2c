/*
 * Keeps the project's work saved. ConfigureSaving turns the saving settings into scheduler options
 * and a dispatcher timer. On each tick the timer gathers the session's state into SaveConditions,
 * and the scheduler decides whether to auto-save the project, write a recovery copy, or both, and
 * when to check again. One snapshot feeds every write the scheduler chooses, and the write queue
 * runs them. Report tasks then update the scheduler and the recovery policy, show or clear status
 * warnings filed under note strings, and delete superseded copies. Close and shutdown paths cancel
 * queued auto-saves and wait for writes already running.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Persistence;
using SelsaRel.Updates;
using SelsaRel.Workers;

namespace SelsaRel.App.ViewModels;

/// <summary>The view model behind the window: it opens the project, runs commands and owns saving and the recovery state.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public const double MinZoom = 0.1;
    public const double MaxZoom = 8d;
    public const double ZoomStep = 1.25;
    const int BulkInvalidateThreshold = 64;
    const int MaxRecentProjects = 10;
    const int MaxProblemsShown = 15;
    const string LockExtension = ".lock";
    /// <summary>
    /// These notes are the keys status warnings are filed under, so ClearStatusWarning with the
    /// same note removes only that warning. AutosaveFailedNote files recovery-copy failures and is
    /// separate from AutoSaveFailedNote, which serves project auto-save.
    /// </summary>
    const string AutosaveFailedNote = "Recovery copy failed";
    const string RecoveryRedirectedNote = "Recovery copy redirected";
    const string RecoveryFolderNote = "Recovery folder not checked";
    const string RecoveryNotOfferedNote = "Recovery copy not offered";
    const string SessionEndHeldNote = "Windows is waiting";
    internal const string DocumentsOnlyMessage = "Split & Name projects have documents only";
    const int MaxReasonLength = 120;

    readonly Dispatcher _dispatcher;
    readonly CoalescedAction _refreshAfterEdit;
    readonly CoalescedAction _refreshAfterMove;
    readonly CoalescedAction _refreshSettingsBar;
    readonly DispatcherTimer _settingsBarDelay;
    readonly DispatcherTimer _statusMessageTimer;
    readonly BackgroundOcrService _backgroundOcr;
    /// <summary>
    /// Null until ConfigureSaving first finds a saving option on; after that it is stopped and
    /// restarted, never replaced.
    /// </summary>
    DispatcherTimer _saveTimer;
    /// <summary>
    /// Created the first time project auto-save is turned on and kept after Detach, so turning it
    /// on again reuses the same monitor.
    /// </summary>
    AutoSaveInputMonitor _inputMonitor;
    int _busyDepth;
    CancellationTokenSource _busyCancellation;
    bool _disposed;
    /// <summary>Duration of the most recent render.</summary>
    TimeSpan? _lastRender;
    bool _hasRender;
    ProjectFileStamp? _projectFileStamp;
    /// <summary>
    /// Set by FinishProjectWritesAsync; a tick treats this session as a pending discard, so no new
    /// write starts for it.
    /// </summary>
    ProjectSession _closingSession;
    /// <summary>The warning on the status bar: its summary, the note it's filed under, and the details.</summary>
    (string Summary, string Note, string Dump)? _warning;
    bool _defaultOutputFolderChangedHere;
    /// <summary>
    /// Non-null only if InitializeAutosave got the lock; otherwise another holder keeps it.
    /// </summary>
    FileLock _untitledAutosaveLock;
    /// <summary>
    /// Its presence alone is what the scheduler sees as HoldsLock.
    /// </summary>
    FileLock _projectLock;
    (ProjectSession Session, long Revision)? _pendingDiscard;
    RecoveryCopyPolicy _recoveryPolicy;
    bool _recoveryChoiceChangedHere;
    bool _showsFolderColumn;
    readonly DispatcherTimer _textLayerDelay;
    CancellationTokenSource _textLayerCount;
    OcrPageKey? _indicatorAwaitingOcr;
    UpdateToastKind _updateToastKind;
    bool _checkingForUpdates;
    bool _restartingToUpdate;
    UpdateState _drawnUpdateState;
    string _pendingUpdateVersion;
    UpdateNotice _updateToastNotice;
    int _pendingWorkerFailures;
    WorkerFailure _lastWorkerFailure;
    BackgroundOcrEffort _backgroundOcrEffort;
    string _announcedWorkerError;

    /// <summary>Whether project auto-save is on: it writes the project itself, not a recovery copy.</summary>
    public bool IsProjectAutoSaveOn
    {
        // Reads the setting each time and raises no change event itself, so ToggleProjectAutoSave
        // raises PropertyChanged after flipping it.
        get => Settings.ProjectAutoSave;
    }

    /// <summary>The menu header for project auto-save, with its interval.</summary>
    public string ProjectAutoSaveHeader => "A_uto-save project (every " + AutoSaveIntervalText + ")";

    const string AutoSaveFailedNote = "Auto-save failed";
    const string AutoSavePausedNote = "Auto-save paused";

    /// <summary>
    /// Milliseconds since system start, so scheduler times don't jump when the wall clock is
    /// changed.
    /// </summary>
    static TimeSpan Now => TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Fills the menu header and status texts: 1 gives "every minute" and 5 gives "every 5 min".
    /// </summary>
    string AutoSaveIntervalText => Settings.ProjectAutoSaveMinutes == 1
        ? "minute" : $"{Settings.ProjectAutoSaveMinutes} min";

    /// <summary>How to reach Save: its current chord, or the menu path when it has none.</summary>
    string SaveHint => KeyMap.ChordFor(CommandId.SaveProject) is { } chord ? $"Save ({chord.ToDisplayString()})" : "File › Save";

    void InitializeAutosave()
    {
        // If another holder has the untitled autosave lock, the field stays null and setup still
        // goes on.
        if (FileLock.TryAcquire(AutosaveLockPath(UntitledAutosavePath), out FileLock mine) is FileLockResult.Acquired)
        {
            _untitledAutosaveLock = mine;
        }

        ConfigureSaving();
    }

    /// <summary>Applies the saving options to the scheduler and starts, changes or stops its timer.</summary>
    void ConfigureSaving()
    {
        // The scheduler always gets every option, even while the timer is about to be stopped.
        _saveScheduler.AutoSaveEnabled = Settings.ProjectAutoSave;
        _saveScheduler.AutoSaveInterval = TimeSpan.FromMinutes(Settings.ProjectAutoSaveMinutes);
        // Zero turns recovery copies off. The floor of 10 s means AutosaveSeconds of 3 gives 10 s,
        // while 30 stays 30 s.
        _saveScheduler.RecoveryInterval = IsRecoveryCopyOn
            ? TimeSpan.FromSeconds(Math.Max(10, Settings.AutosaveSeconds)) : TimeSpan.Zero;

        // Input is watched only while project auto-save is on, since its pause detection reads
        // LastInput.
        if (Settings.ProjectAutoSave)
        {
            (_inputMonitor ??= new AutoSaveInputMonitor()).Attach();
        }
        else
        {
            _inputMonitor?.Detach();
        }

        // With both options off the timer stops but is kept for when one comes back on.
        if (!Settings.ProjectAutoSave && !IsRecoveryCopyOn)
        {
            _saveTimer?.Stop();
            return;
        }

        if (_saveTimer is null)
        {
            _saveTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = SaveScheduler.MaxCheckInterval };
            _saveTimer.Tick += OnSaveTimerTick;
        }

        // Each reconfiguration restarts checking at the shortest interval so a change acts at
        // once; later ticks set what the scheduler asks for.
        _saveTimer.Interval = SaveScheduler.MinCheckInterval;
        _saveTimer.Start();
    }

    /// <summary>Turns project auto-save on or off and says so.</summary>
    void ToggleProjectAutoSave()
    {
        // Setting, save, reconfigure and notify run in that order, so the scheduler and the menu
        // both see the new value.
        Settings.ProjectAutoSave = !Settings.ProjectAutoSave;
        SaveSettings();
        ConfigureSaving();
        OnPropertyChanged(nameof(IsProjectAutoSaveOn));
        if (!Settings.ProjectAutoSave)
        {
            // Turning it off means no more writes: a scheduled pass must not slip in, and the warnings about it go.
            _writes.CancelAutoSaves();
            ClearStatusWarning(AutoSaveFailedNote);
            ClearStatusWarning(AutoSavePausedNote);
            ShowStatus("Auto-save is off.");
            AppLog.Info("Project auto-save turned off");
        }
        else
        {
            AppLog.Info($"Project auto-save turned on (every {Settings.ProjectAutoSaveMinutes} min)");
            // An untitled project has no path to auto-save to, so the message says what is needed
            // first.
            ShowStatus(Session.FilePath is null
                ? $"Auto-save is on. It starts once the project is saved with a name (File › Save as…)."
                : $"Auto-save is on: {ProjectName} is saved every {AutoSaveIntervalText} once you pause.");
        }
    }

    /// <summary>Stops everything the saving options drive.</summary>
    void StopAutosave()
    {
        // Runs synchronously and may block the caller for up to five seconds; if the wait times
        // out it only logs.
        _saveTimer?.Stop();
        _inputMonitor?.Detach();
        // New saves stop here; a write already running is given up to five seconds to finish.
        _writes.CancelAutoSaves();
        if (!_writes.WaitUntilIdle(TimeSpan.FromSeconds(5)))
        {
            AppLog.Warn("A project write was still running after 5 s");
        }
    }

    /// <summary>Stops further auto-saves and waits, under a busy frame, for the project writes still running.</summary>
    async Task FinishProjectWritesAsync()
    {
        // Recording it closes the gap between noticing a close has been accepted and the save queue hearing about it: anything queued after this point isn't written into the file a just-accepted discard is about to delete.
        _closingSession = Session;
        _writes.CancelAutoSaves();
        // Nothing is running, so no busy frame is shown.
        if (_writes.IsIdle)
        {
            return;
        }

        // Only a running auto-save gets its own wording; any other running write is described as a
        // recovery copy.
        string message = _writes.Running is ProjectWriteKind.AutoSave
            ? "Finishing the automatic save…" : "Finishing the recovery copy…";
        using (BeginBusy(message))
        {
            await _writes.WhenIdleAsync();
        }
    }

    /// <summary>Waits for a running auto-save to report its result; a failure there is only logged.</summary>
    async Task FinishAutoSaveInProgressAsync()
    {
        // _autoSave is the report task from the last StartAutoSave; once complete there is nothing
        // to wait for.
        Task finishing = _autoSave;
        if (finishing.IsCompleted)
        {
            return;
        }

        using (BeginBusy("Finishing the automatic save…"))
        {
            try { await finishing; }
            catch (Exception ex) { AppLog.Warn("Applying the last auto-save's result failed", ex); }
        }
    }

    void OnSaveTimerTick(object? sender, EventArgs e)
    {
        // The timer is also null here if ConfigureSaving never created it.
        if (_disposed || _saveTimer is not { } timer)
        {
            return; // a tick already queued when the view model was disposed
        }

        ProjectSession session = Session;
        // DiscardPending also covers the session being closed, so the scheduler won't start a
        // write into a file about to be deleted.
        SaveConditions conditions = new()
        {
            Now = Now,
            Revision = session.Revision,
            SavedRevision = session.SavedRevision,
            HasPages = session.PageCount > 0,
            HasFile = session.FilePath is not null,
            HoldsLock = _projectLock is not null,
            Busy = IsBusy,
            Modal = ComponentDispatcher.IsThreadModal,
            DiscardPending = IsDiscardPending || ReferenceEquals(session, _closingSession),
            LastInput = _inputMonitor?.LastInput,
            AutoSaveWriting = !_autoSave.IsCompleted,
            RecoveryWriting = _writes.Has(ProjectWriteKind.Recovery),
        };
        // The decision says what to write, whether to report a missing lock, and when the next
        // check is due.
        SaveDecision decision = _saveScheduler.Decide(in conditions);
        if (decision.ReportNoLock)
        {
            // A project opened without its lock, or a read-only folder: say so.
            string? name = Path.GetFileName(session.FilePath) ?? ProjectName;
            // The log gets the full path; the status bar gets only the file name, or the project
            // name when there is no path.
            AppLog.Warn($"Auto-save can't run for {session.FilePath}: this instance doesn't hold the project's lock file");
            ShowStatusWarning($"Auto-save can't run for {name}: SelsaRel couldn't lock the project (is its folder read-only?).", AutoSavePausedNote);
        }

        if (decision.AutoSave || decision.WriteRecovery)
        {
            // Both writes read one snapshot, taken once.
            long captureStart = Stopwatch.GetTimestamp();
            ProjectState state = ProjectState.Capture(session);
            // Capture time is passed to the auto-save report and not used for recovery copies.
            TimeSpan captureTime = Stopwatch.GetElapsedTime(captureStart);
            if (decision.AutoSave)
            {
                StartAutoSave(session, state, captureTime);
            }

            if (decision.WriteRecovery)
            {
                StartRecoveryCopy(session, state);
            }
        }

        // The interval follows CheckAgainIn, so checks speed up or slow down as the scheduler
        // decides.
        if (timer.Interval != decision.CheckAgainIn)
        {
            timer.Interval = decision.CheckAgainIn;
        }
    }

    /// <summary>Sends a snapshot to the queue as the project's own save and keeps the task that reports on it.</summary>
    void StartAutoSave(ProjectSession session, ProjectState state, TimeSpan capture)
    {
        string destination = session.FilePath!;
        // The scheduler hears about the captured revision before the write is queued.
        _saveScheduler.NoteCapture(state.Revision);
        // The project's local recovery copies travel with the save, along with the stamp read when
        // the file was loaded or last saved.
        Task<ProjectWriteResult> write = _writes.SaveAsync(state, destination, ProjectSaveKind.Auto, _projectFileStamp, LocalRecoveryCopiesOf(destination));
        // This replaces the previous report task; FinishAutoSaveInProgressAsync awaits whichever
        // one is current.
        _autoSave = PersistAutoSaveAsync(write, session, destination, state.PageCount, capture);
    }

    /// <summary>Sends a snapshot to the queue as a recovery copy, where the recovery plan for the project says it goes.</summary>
    void StartRecoveryCopy(ProjectSession session, ProjectState state)
    {
        RecoveryCopyPlan? plan = RecoveryPlanFor(session.FilePath);
        if (plan is null)
        {
            // With no plan, nothing is written and the scheduler isn't told a copy started.
            return;
        }

        // Recording the start time lets the scheduler tell, through RecoveryWriting and its
        // timing, that a copy is already under way.
        _saveScheduler.NoteRecoveryStarted(Now);
        Task<ProjectWriteResult> write = _writes.WriteRecoveryAsync(state, plan.Target);
        // Not awaited: the report runs on its own and handles every outcome itself.
        _ = ReportRecoveryCopyAsync(write, session, plan);
    }

    /// <summary>Reports on a recovery copy once it's written: notes it on the scheduler and the recovery policy, tidies the copies it supersedes and says where it went, or why it failed.</summary>
    async Task ReportRecoveryCopyAsync(Task<ProjectWriteResult> write, ProjectSession session, RecoveryCopyPlan plan)
    {
        ProjectWriteResult result = await write;
        // Results for a session no longer on screen change no scheduler state and show no status.
        bool current = ReferenceEquals(session, Session);
        RecoveryCopyTarget target = plan.Target;
        string destination = result.WrittenTo ?? target.Path;
        switch (result.Outcome)
        {
            case ProjectWriteOutcome.Written:
                if (!current)
                {
                    return;
                }

                _saveScheduler.NoteRecoveryWritten(result.Revision);
                ClearStatusWarning(AutosaveFailedNote);

                string where = RecoveryCopies.DescribeLocation(destination, target.ProjectPath);
                // Checked before NoteWritten, so it reflects only the copies known before this one
                // and logs the location once per destination.
                bool firstWrite = !Enumerable.Contains(Recovery.Known, destination);
                RecoveryCopyReport report = Recovery.NoteWritten(plan, destination, result.FallbackCause);
                if (firstWrite && target.ProjectPath is { } home)
                {
                    AppLog.Info($"Recovery copies of {home} go to {destination} ({where})");
                }

                switch (report.Landing)
                {
                    case RecoveryCopyLanding.Redirected:
                        // The copy couldn't be written beside the project and landed in the profile folder.
                        NoteRecoveryRedirected(target, destination, result.FallbackCause);
                        break;

                    case RecoveryCopyLanding.HeldBack:
                        // The copy was written, but an existing copy blocks the spot beside the
                        // project; a note says so.
                        NoteRecoveryCopyHeldBack(report.CopyInTheWay, destination);
                        break;

                    case RecoveryCopyLanding.AtChosenPlace:
                        ClearStatusWarning(RecoveryRedirectedNote);
                        if (report.FolderNowChecked)
                        {
                            ClearStatusWarning(RecoveryFolderNote);
                        }

                        // Superseded copies are deleted only when the copy landed beside the
                        // project.
                        DeleteSupersededRecoveryCopies(session, report.Superseded, result.Revision);
                        break;
                }

                if (Settings.ProjectAutoSave && session.FilePath is not null)
                {
                    // With project auto-save saving the project, a recovery copy only goes to the log.
                    AppLog.Info($"Recovery copy written to {destination} (revision {result.Revision})");
                }
                else if (result.FallbackCause is null)
                {
                    // With a fallback cause, the redirect note already covers this copy, so no
                    // plain status is shown.
                    ShowStatus($"Recovery copy saved at {DateTime.Now:t}", $"Written to {destination} ({where})");
                }
                break;

            case ProjectWriteOutcome.Skipped:
                // The project was saved while the recovery copy was on its way.
                if (current)
                {
                    // Recording the revision stops the scheduler from writing the same revision
                    // again.
                    _saveScheduler.NoteRecoveryWritten(result.Revision);
                }

                break;

            case ProjectWriteOutcome.Failed:
                // With a fallback cause, the fallback path was tried, or the primary path when
                // there is none; otherwise only the primary path was tried.
                string attempted = result.FallbackCause is not null ? target.FallbackPath ?? target.Path : target.Path;
                AppLog.Warn(result.FallbackCause is null
                    ? $"The recovery copy {attempted} couldn't be written"
                    : $"The recovery copy couldn't be written to {target.Path} ({ProjectWriteResult.ReasonFor(result.FallbackCause)}), nor to {attempted} in the profile folder", result.Error);
                // The failure is always logged, but the status bar warns only for the project on
                // screen.
                if (current)
                {
                    ShowStatusWarning("Recovery copy failed; see the log.", AutosaveFailedNote, $"Recovery copy failed: {attempted} can't be written ({result.Reason}). See the log (Help › Open log folder).");
                }

                break;
        }
    }

    /// <summary>Removes the project's recovery copies: the ones beside it, and, for the project on screen, the ones the recovery policy still knows of.</summary>
    async Task DeleteRecoveryCopyAsync(ProjectSession session)
    {
        // The copies beside the project are deleted whether or not the session is still shown.
        IReadOnlyList<string> copies = LocalRecoveryCopiesOf(session.FilePath);
        List<Task> finishing = new();
        foreach (string copy in copies)
        {
            finishing.Add(FinishRecoveryDeleteAsync(copy, _writes.DeleteRecoveryAsync(copy, session, session.Revision, false), session, false));
        }

        // Only the project still on screen has its other copies detached from the recovery policy and deleted.
        if (ReferenceEquals(session, Session))
        {
            // DetachLocal gives back the other copies the policy knows of and drops them from it
            // before they are deleted.
            foreach (string copy in Recovery.DetachLocal(copies))
            {
                finishing.Add(FinishRecoveryDeleteAsync(copy, _writes.DeleteRecoveryAsync(copy, session, session.Revision, true), session, false));
            }
        }

        // All deletes run together; with no copies the list is empty and the wait ends at once.
        await Task.WhenAll(finishing);
    }
}
