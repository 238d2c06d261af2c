/*
 * Decides, tick by tick, whether the shell writes a crash-recovery copy, rewrites the project
 * file, or waits, and how long to sleep before asking again. The host reports events through the
 * Note methods and calls Decide with fresh SaveConditions. Decide itself only changes the dirty
 * clock and the one-time NoLock flag, so every write it allows must be followed by the matching
 * Note calls, or the next tick gives the same answer. A save starts with NoteCapture and ends with
 * NoteSaved, NoteAutoSaveFailed, NoteChangedOutside or NoteSaveDropped, which lets changes made
 * during the write keep their own start time. Failures back off through FailurePauses, and
 * autosave holds are tested in a fixed priority order.
 */
namespace SelsaRel.Core.Persistence;

/// <summary>Everything `SaveScheduler.Decide` looks upon, as one value the shell fills
/// in from its own clock, document and settings before each timer tick.</summary>
public readonly record struct SaveConditions
{
    /// <summary>Monotonic, from the same process start as every other timestamp the shell
    /// keeps — never the time of day, which can step backwards.</summary>
    public required TimeSpan Now { get; init; }

    /// <summary>The document's change counter right now.</summary>
    public required long Revision { get; init; }

    /// <summary>The counter at the last save of the project file.</summary>
    public required long SavedRevision { get; init; }

    /// <summary>The document has pages; no recovery copy is written without them.</summary>
    public required bool HasPages { get; init; }

    /// <summary>A project file name exists — untitled documents are recovery-only.</summary>
    public required bool HasFile { get; init; }

    /// <summary>This window holds the project's lock.</summary>
    public required bool HoldsLock { get; init; }

    /// <summary>A modal run, a drag, a measurement or a change-set's own write is in
    /// flight.</summary>
    public required bool Busy { get; init; }

    /// <summary>A shell window a human must answer is open right now.</summary>
    public required bool Modal { get; init; }

    /// <summary>A discard is pending: neither the recovery copy nor the project file
    /// should be rewritten.</summary>
    public required bool DiscardPending { get; init; }

    /// <summary>When the window last received any input; null when it has not yet
    /// this session.</summary>
    public required TimeSpan? LastInput { get; init; }

    /// <summary>A project-file write is still running.</summary>
    public required bool AutoSaveWriting { get; init; }

    /// <summary>A recovery-copy write is still running.</summary>
    public required bool RecoveryWriting { get; init; }
}

/// <summary>Why the scheduler would not rewrite the project file right now.</summary>
public enum AutoSaveHold
{
    /// <summary>The project file is being rewritten — nothing holds it.</summary>
    None,

    /// <summary>Autosave is switched off.</summary>
    Off,

    /// <summary>Nothing unsaved.</summary>
    Clean,

    /// <summary>`AutoSaveInterval` has not passed since the first unsaved change.</summary>
    NotDue,

    /// <summary>This window holds no lock on the project.</summary>
    NoLock,

    /// <summary>The document is not saved under a project name yet.</summary>
    Untitled,

    /// <summary>The window is busy, a modal is open or a discard is pending.</summary>
    Busy,

    /// <summary>The project file was found changed outside this session
    /// (`ChangedOutsideException`): autosave stands down until a save succeeds
    /// or the scheduler is reset.</summary>
    ChangedOutside,

    /// <summary>A project-file write is still running.</summary>
    Writing,

    /// <summary>A write failed recently: waiting out `SaveScheduler.FailurePauses`.</summary>
    Paused,

    /// <summary>The user touched the document less than `IdleGate` ago.</summary>
    Typing,
}

/// <summary>What `SaveScheduler.Decide` resolved for one tick.</summary>
/// <param name="WriteRecovery">Write the crash backup now.</param>
/// <param name="AutoSave">Rewrite the project file now (never while autosave is off,
/// where the tick reports `Hold = Off`).</param>
/// <param name="Hold">Why the project file is NOT being rewritten, for the host's log;
/// `None` when it is.</param>
/// <param name="CheckAgainIn">How long until the next tick is worth making — the timer
/// sleeps exactly this long, capped at `SaveScheduler.MaxCheckInterval`.</param>
/// <param name="ReportNoLock">The first `NoLock` hold since the last reset or save.</param>
public readonly record struct SaveDecision(
    bool WriteRecovery,
    bool AutoSave,
    AutoSaveHold Hold,
    TimeSpan CheckAgainIn,
    bool ReportNoLock = false);

/// <summary>When the two writers are allowed to write — the timing half of saving,
/// with nothing of how or where.
///
/// One shell window: it holds every timestamp and every flag the decision turns on,
/// and nothing from a document, a window or a timer — the host reads those, folds
/// them into a `SaveConditions`, asks, and does what `SaveDecision` says.
/// The scheduler only decides — `Decide` neither writes, opens, prompts nor acquires.
/// Not thread-safe: one instance, driven from the document's UI context.
/// </summary>
public sealed class SaveScheduler
{
    /// <summary>How long the user must have left the window alone before an autosave
    /// may start.</summary>
    public static readonly TimeSpan DefaultIdleGate = TimeSpan.FromSeconds(2);

    /// <summary>Longest a decision may leave waiting: keeps a missed timer cheap and
    /// keeps `NotDue` explanations within this many seconds of the truth.</summary>
    public static readonly TimeSpan MaxCheckInterval = TimeSpan.FromSeconds(5);

    /// <summary>Shortest sleep `Decide` ever returns, so a tick right at a deadline
    /// does not arm a zero-length timer over and over.</summary>
    public static readonly TimeSpan MinCheckInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>The pause after 1, 2, 3, 4, ... consecutive failures, repeating
    /// the last value.</summary>
    public static IReadOnlyList<TimeSpan> FailurePauses { get; } =
        [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)];

    /// <summary>
    /// Start of the autosave clock. The first change or a Decide that sees unsaved work sets it;
    /// Decide clears it when the revisions match.
    /// </summary>
    private TimeSpan? _dirtySince;
    /// <summary>
    /// Revision of the capture a running write took; null when no write is in flight.
    /// </summary>
    private long? _captureRevision;
    /// <summary>
    /// Time of the first change after that capture. It stays null while no capture runs, and
    /// NoteSaved uses it as the new dirty start.
    /// </summary>
    private TimeSpan? _changedSinceCapture;
    /// <summary>
    /// The last revision the recovery copy covers; Decide writes nothing while the document still
    /// stands at it.
    /// </summary>
    private long _recoveryRevision;
    /// <summary>
    /// When the last recovery round started; the cadence is measured from this, not from a write
    /// finishing.
    /// </summary>
    private TimeSpan? _lastRecoveryAt;
    /// <summary>
    /// Skips the cadence wait once, until NoteRecoveryStarted clears it.
    /// </summary>
    private bool _recoveryDueNow;
    private int _failures;
    /// <summary>
    /// Absolute end of the failure pause, on the same clock as SaveConditions.Now.
    /// </summary>
    private TimeSpan? _pausedUntil;
    private bool _changedOutside;
    /// <summary>
    /// Makes ReportNoLock true only on the first NoLock hold between resets or saves.
    /// </summary>
    private bool _reportedNoLock;
    /// <summary>The switch the dry-run mode is built from: off, `Decide` reports
    /// `Hold = Off` and never says to autosave, while the recovery copy keeps its
    /// own cadence.</summary>
    public bool AutoSaveEnabled { get; set; }

    /// <summary>Continuous unsaved work before the project file may be rewritten; zero
    /// or less counts as one minute.</summary>
    public TimeSpan AutoSaveInterval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Time between crash-backup writes while there is unsaved work; zero or
    /// less switches the recovery copy off.</summary>
    public TimeSpan RecoveryInterval { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>How long the user must have left the window alone before an autosave may
    /// start; `SaveConditions.LastInput` is the measure of it. Tests shorten it.</summary>
    public TimeSpan IdleGate { get; init; } = DefaultIdleGate;

    /// <summary>Autosaves that failed in a row — what the next pause grows with;
    /// zero once a write succeeds.</summary>
    public int ConsecutiveFailures => _failures;

    /// <summary>The earliest moment autosave may try again, once a failure has been
    /// reported; null when nothing has failed.</summary>
    public TimeSpan? PausedUntil => _pausedUntil;

    /// <summary>The project file was found changed outside this session: autosave
    /// stands down until `Reset` or a successful save (`NoteSaved`).</summary>
    public bool IsPausedByOutsideChange => _changedOutside;

    /// <summary>The moment the first change after the last file save was made —
    /// even if `NotDue` is hiding it; null when everything is saved.</summary>
    public TimeSpan? DirtySince => _dirtySince;

    /// <summary>Starts tracking a project opened (or a change set just rewritten) at
    /// the given revision: nothing is unsaved, no backup is known: the
    /// pair waits for the first change.</summary>
    public void Reset(long revision)
    {
        _dirtySince = null; _captureRevision = null; _changedSinceCapture = null;
        // The revision just loaded or rewritten counts as already covered, so no recovery copy is
        // written until it changes.
        _recoveryRevision = revision;
        _lastRecoveryAt = null; _recoveryDueNow = false;
        // Clears failures, the outside-change stand-down and the NoLock report, so a reopened
        // project starts with no pause.
        _failures = 0; _pausedUntil = null; _changedOutside = false; _reportedNoLock = false;
    }

    /// <summary>A change was just made (the shell feeds this from the document's own
    /// notifier): starts the autosave clock if this is the first change since a
    /// save and an outbound capture if one is running — see `NoteCapture`.</summary>
    public void NoteChange(TimeSpan now)
    {
        // Keeps the earliest change, so later changes never push the autosave deadline back.
        _dirtySince ??= now;
        // A change is stamped only while a capture runs, and only the first one. This tells
        // NoteSaved when the work outside that capture began.
        _changedSinceCapture ??= _captureRevision is null ? null : now;
    }

    /// <summary>A capture for a write was taken at this revision: `NoteSaved` may
    /// then credit the write for exactly the revisions already changed in what it
    /// captured.</summary>
    public void NoteCapture(long revision)
    {
        _captureRevision = revision;
        // Changes made before this call are in the captured frame, so any earlier stamp is
        // dropped.
        _changedSinceCapture = null;
    }

    /// <summary>A write of a capture taken at `savedRevision` succeeded —
    /// while the document stood at `currentRevision` (the same, on a saving
    /// capture). The frame
    /// saved is erased from the clock, and whatever changed while it was being
    /// saved keeps the time of its own first change: finishing a write is never an
    /// excuse to make the rest of that work wait out another full
    /// `AutoSaveInterval`.</summary>
    public void NoteSaved(long savedRevision, long currentRevision, TimeSpan now)
    {
        // Example: capture at revision 10, a change at 100 s makes it 11, and the write finishes
        // at 103 s; the clock restarts at 100 s, not 103 s. If the capture revision does not match
        // savedRevision, the remaining work is stamped now. With nothing newer, the document is
        // clean.
        _dirtySince = currentRevision > savedRevision
            ? _captureRevision is { } r && r == savedRevision ? _changedSinceCapture ?? now : now
            : null;
        _captureRevision = null; _changedSinceCapture = null;
        // A success ends the backoff, the outside-change stand-down and the NoLock report
        // together.
        _failures = 0; _pausedUntil = null; _changedOutside = false; _reportedNoLock = false;
    }

    /// <summary>An autosave failed: schedules the next attempt `FailurePauses` further on
    /// and makes the recovery copy due at once. Returns whether the caller should
    /// force a recovery copy right away — when the failure was severe or when it is
    /// the second one in a row.</summary>
    public bool NoteAutoSaveFailed(TimeSpan now, bool severe)
    {
        _failures++;
        // Example: the first failure pauses 1 minute and the fourth 15 minutes. The sixth also
        // pauses 15 minutes, since the index stops at the last entry.
        _pausedUntil = now + FailurePauses[Math.Min(_failures, FailurePauses.Count) - 1];
        // This only bypasses the cadence. Decide still needs unsaved work with pages, an uncovered
        // revision, and no busy state, pending discard or running recovery write.
        _recoveryDueNow = true;
        // Whatever capture was in flight is over: the next write must start its
        // own capture after the pause, not inherit this one.
        _captureRevision = null; _changedSinceCapture = null;
        // True for a severe failure, or for any failure from the second in a row on.
        return severe || _failures >= 2;
    }

    /// <summary>The project file was found changed outside this session: autosave
    /// stands down until a successful save (`NoteSaved`) or a reset (`Reset`), and the
    /// recovery copy becomes due at once.</summary>
    public void NoteChangedOutside()
    {
        _changedOutside = true;
        _recoveryDueNow = true;
        // Whatever capture was in flight is over.
        _captureRevision = null; _changedSinceCapture = null;
    }

    /// <summary>The running write was cancelled or skipped (host already closing):
    /// the capture it was taking is over, nothing of the frame was written, and
    /// — exactly as in `NoteSaved` — nothing changed while it ran gets credited
    /// for having been part of it.</summary>
    public void NoteSaveDropped(long revision)
    {
        // A revision that is not the running capture's is ignored, so a late drop cannot wipe a
        // newer capture's stamp.
        if (_captureRevision != revision) { return; } // already outdated by `Reset`/`NoteSaved`
        _captureRevision = null; _changedSinceCapture = null;
    }

    /// <summary>A round toward a recovery copy is starting: whether it succeeds or
    /// fails, the cadence leaves now, and only a newer change brings it back.</summary>
    public void NoteRecoveryStarted(TimeSpan now)
    {
        // The start is stamped rather than the outcome, so a failing write is tried again only
        // after a full RecoveryInterval.
        _lastRecoveryAt = now;
        _recoveryDueNow = false;
    }

    /// <summary>This exact document frame was written as a recovery copy: nothing new
    /// until it changes again.</summary>
    public void NoteRecoveryWritten(long revision)
    {
        // Decide skips the recovery copy while the document stays at this revision, even once the
        // cadence has elapsed.
        _recoveryRevision = revision;
    }

    /// <summary>Marks a revision as covered without a recovery write of its own, so
    /// there is nothing for the recovery writer to repeat at once.</summary>
    public void SuppressRecovery(long revision)
    {
        // Has exactly the effect of NoteRecoveryWritten on Decide.
        _recoveryRevision = revision;
    }

    /// <summary>Makes the recovery copy due at the next tick, whatever the cadence and
    /// the revision last written.</summary>
    public void RequestRecoveryCopy()
    {
        // Only a revision of long.MinValue would equal this, so the revision test passes. The
        // other recovery gates still apply.
        _recoveryRevision = long.MinValue;
        _recoveryDueNow = true;
    }

    /// <summary>Resolves one tick: when the recovery copy is due, when the project file
    /// may be rewritten and why not, and how long until the next worthwhile tick — see
    /// `SaveConditions` for what the host supplies.</summary>
    public SaveDecision Decide(in SaveConditions conditions)
    {
        var now = conditions.Now;
        // Unsaved means only that the two counters differ, in either direction.
        var unsaved = conditions.Revision != conditions.SavedRevision;
        // Starts the dirty clock from the tick itself when no NoteChange came first, so the
        // autosave clock runs even without change notices.
        if (unsaved) { _dirtySince ??= now; }
        else { _dirtySince = null; }
        // Starts at the cap; each branch that waits on a deadline may only shorten it.
        var wake = MaxCheckInterval;

        var writeRecovery = false;
        if (RecoveryInterval > TimeSpan.Zero && unsaved && conditions.HasPages
            && conditions.Revision != _recoveryRevision
            && !conditions.Busy && !conditions.DiscardPending && !conditions.RecoveryWriting)
        {
            // Example: with RecoveryInterval at 60 s, a last round at 100 s and now at 130 s,
            // nothing is written and the sleep shrinks to 30 s.
            if (!_recoveryDueNow && _lastRecoveryAt is { } last && now - last < RecoveryInterval)
            {
                wake = Min(wake, last + RecoveryInterval - now);
            }
            else
            {
                // Decide does not record this. The host must call NoteRecoveryStarted, or the next
                // tick decides the same again.
                writeRecovery = true;
            }
        }

        var autoSave = false;
        var reportedNoLock = false;
        AutoSaveHold hold;
        // Holds are tested in this order, and only the first that applies is reported. With
        // unsaved work not yet due, NotDue is reported even if the window is busy or lacks the
        // lock.
        if (!AutoSaveEnabled)
        {
            hold = AutoSaveHold.Off;
        }
        else if (!conditions.HasFile)
        {
            hold = AutoSaveHold.Untitled;
        }
        else if (!unsaved)
        {
            hold = AutoSaveHold.Clean;
        }
        else if (now - _dirtySince!.Value is { } idle
                 && idle < (AutoSaveInterval > TimeSpan.Zero
                     ? AutoSaveInterval
                     : TimeSpan.FromMinutes(1)))
        {
            // A zero or negative interval counts as one minute, here and in the other two places
            // the interval is used.
            hold = AutoSaveHold.NotDue;
            // Example: with a 5-minute interval, dirty since 60 s and now at 200 s, idle is 140 s.
            // The hold is NotDue and the deadline is 160 s away, though the sleep stays capped at
            // 5 s.
            wake = Min(wake, _dirtySince.Value + (AutoSaveInterval > TimeSpan.Zero
                ? AutoSaveInterval
                : TimeSpan.FromMinutes(1))
                - now);
        }
        else if (conditions.Busy || conditions.Modal || conditions.DiscardPending)
        {
            // Busy, a modal and a pending discard all report the same hold.
            hold = AutoSaveHold.Busy;
        }
        else if (_changedOutside)
        {
            // Stays until NoteSaved or Reset; time alone never lifts it.
            hold = AutoSaveHold.ChangedOutside;
        }
        else if (!conditions.HoldsLock)
        {
            hold = AutoSaveHold.NoLock;
            // True on the first NoLock tick only. Later NoLock ticks report false until NoteSaved
            // or Reset.
            reportedNoLock = !_reportedNoLock;
            _reportedNoLock = true;
        }
        else if (_pausedUntil is { } pausedUntil && now < pausedUntil)
        {
            hold = AutoSaveHold.Paused;
            // Wakes when the pause ends, or at the cap if that comes sooner.
            wake = Min(wake, pausedUntil - now);
        }
        else if (conditions.AutoSaveWriting)
        {
            // There is no deadline to wait for here, so the sleep stays at the cap unless the
            // recovery cadence shortened it.
            hold = AutoSaveHold.Writing;
        }
        else if (conditions.LastInput is { } input && now - input < IdleGate
                 && now - _dirtySince.Value < (AutoSaveInterval > TimeSpan.Zero
                     ? AutoSaveInterval
                     : TimeSpan.FromMinutes(1)) * 2)
        {
            // Typing holds the write back only until the work has waited twice the
            // interval; after that, steady input no longer puts it off.
            hold = AutoSaveHold.Typing;
            // Example: with a 5-minute interval, dirty since 0 and now at 500 s, input 1 s ago
            // holds the write as Typing and wakes in 1 s. From 600 s on, input no longer holds it.
            wake = Min(wake, input + IdleGate - now);
        }
        else
        {
            hold = AutoSaveHold.None;
            // AutoSaveEnabled is true here, since the Off branch is tested first.
            autoSave = AutoSaveEnabled;
        }
        // A deadline already reached or passed, such as a pause that ended a moment ago, gives
        // zero or a negative span; it is raised to 250 ms.
        if (wake < MinCheckInterval) { wake = MinCheckInterval; }
        return new(writeRecovery, autoSave, hold, wake, reportedNoLock);
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
