/*
 * Runs every project write on a single background pump that takes jobs from a locked FIFO list,
 * one at a time. The public methods normalise paths with Path.GetFullPath, capture the state,
 * owner and revision in a Job, and return that job's task. The pump runs each job through
 * RunAsync, which sends it to the save, recovery-copy or delete path, and each file operation goes
 * through RetryAsync. A per-owner record of the newest saved revision lets later auto saves and
 * recovery copies be skipped. A per-path record of who wrote each snapshot keeps deletes and
 * overwrites away from copies that are not theirs. Only the queue fields are shared with callers
 * under _gate; the owner, snapshot and sweep tables are touched only by the one active pump.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace SelsaRel.Core.Persistence;

/// <summary>
/// All project-file writes go through here: one at a time, in order, with bounded retries. State is
/// snapshotted when the write is queued, so the engine can still mutate its tables while an earlier write's
/// file operations are completing. Per-owner ordering matters because a save, a backup, and a stale autosave's
/// write-back can otherwise interleave in the queue.
/// </summary>
public sealed class ProjectWriteQueue
{
    /// <summary>
    /// Pause between retry attempts of a temporary failure; instances can override it through
    /// RetryDelay.
    /// </summary>
    public static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(250);

    // Older than any clock-skewed write-and-rename.
    public static readonly TimeSpan StaleTempAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Extra attempts after the first: a temporary failure is retried while the attempt count is at
    /// most 3, so a job makes at most 4 attempts.
    /// </summary>
    public const int Retries = 3;

    public TimeSpan RetryDelay { get; init; } = DefaultRetryDelay;

    public TimeSpan FolderProbeTimeout { get; init; } = RecoveryCopies.FolderProbeTimeout;

    /// <summary>
    /// Called immediately before every file operation attempt, including each retry, with the job
    /// kind and the exact path about to be touched.
    /// </summary>
    internal Action<ProjectWriteKind, string>? BeforeAttempt { get; set; }

    /// <summary>
    /// Returns true when the folder exists, false when it does not, and null when it gave no answer
    /// within the timeout; null is reported as Unreachable.
    /// </summary>
    internal Func<string, TimeSpan, bool?> ProbeFolder { get; set; } = RecoveryCopies.ProbeFolder;

    internal Func<string, TimeSpan, ProjectFileStamp?> ReadProjectStamp { get; set; } = RecoveryCopies.ReadStampWithin;

    /// <summary>
    /// Supplies the WrittenUtc stamped into recovery headers, so the written time can be controlled
    /// from outside.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Paths are keys in _recoveryWritten and _swept, so on Windows "C:\P.x" and "c:\p.x" name the
    /// same entry, while elsewhere they stay distinct.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Guards _pending, _running and _pumping, the only state that caller threads and the pump
    /// share.
    /// </summary>
    private readonly object _gate = new();
    private readonly LinkedList<Job> _pending = new();
    /// <summary>
    /// Keyed by owner object reference and held weakly, so an owner's revision record disappears
    /// once the owner object is collected.
    /// </summary>
    private readonly ConditionalWeakTable<object, OwnerRevisions> _owners = [];
    /// <summary>
    /// Stands in for a null owner, so every ownerless job shares one revision record.
    /// </summary>
    private readonly object _anonymousOwner = new();
    /// <summary>
    /// Maps each snapshot path to the owner id and revision that this queue last wrote there;
    /// DeleteRecovery and IsUnknownCopy rely on it to tell our copies from foreign ones.
    /// </summary>
    private readonly Dictionary<string, (long Owner, long Revision)> _recoveryWritten = new(PathComparer);
    private readonly HashSet<string> _swept = new(PathComparer);
    private Job? _running;
    /// <summary>
    /// True from the moment a pump is started until it finds the list empty, so at most one pump
    /// runs at a time.
    /// </summary>
    private bool _pumping;
    private long _lastOwnerId;

    public bool IsIdle
    {
        get
        {
            lock (_gate)
            {
                // Both fields are read under one lock, so a job moving from pending to running is
                // never missed.
                return _running is null && _pending.Count == 0;
            }
        }
    }

    /// <summary>What the queue is writing right now (barriers and idle reads excluded), or null. Surfaces should
    /// ask this, not a flag of their own, when deciding how much persistence activity to report.</summary>
    public ProjectWriteKind? Running
    {
        get
        {
            lock (_gate)
            {
                var job = _running;
                // A barrier is a wait marker, not a write, so it reports as nothing running.
                return job is null || job.IsBarrier ? null : job.Kind;
            }
        }
    }

    /// <summary>Whether a job of this kind is in flight or waiting (barriers excluded). A caller can judge a request it
    /// already made — if nothing remains it has completed, and nothing else appears between a read and its caller —
    /// but anything it asks for afterwards has to go through the queue if it's to mean anything.</summary>
    public bool Has(ProjectWriteKind kind)
    {
        lock (_gate)
        {
            // The running job is checked first because it has already left _pending.
            if (_running is { IsBarrier: false } running && running.Kind == kind)
            {
                return true;
            }

            foreach (var job in _pending)
            {
                if (!job.IsBarrier && job.Kind == kind)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A save to the live path: in manual mode what the owner asked for, in auto mode the debounced periodic save.
    /// Auto saves are Skipped when a save of the same or a later revision has already completed, and report
    /// ChangedOutside when the file on disk isn't the one the caller expected.
    /// </summary>
    public Task<ProjectWriteResult> SaveAsync(ProjectState state, string path,
        ProjectSaveKind kind, ProjectFileStamp? expectedStamp = null, IReadOnlyList<string>? thenDeleteRecoveryCopies = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The caller's state revision becomes the job revision; the skip rules in RunAsync and
        // SaveAsync compare it with the owner's newest saved revision.
        return Enqueue(new Job(kind == ProjectSaveKind.Auto ? ProjectWriteKind.AutoSave : ProjectWriteKind.Save,
            Path.GetFullPath(path), state, state.Owner, state.Revision)
        {
            ExpectedStamp = expectedStamp,
            DeleteAfter = thenDeleteRecoveryCopies?.Select(Path.GetFullPath).ToArray() ?? [],
        });
    }

    /// <summary>
    /// The backup → near-crash snapshot. A copy older than the newest save (current, or now superseded) is Skipped.
    /// The snapshot path is owner-generated in the working folder.
    /// </summary>
    public Task<ProjectWriteResult> WriteRecoveryAsync(ProjectState state, string path)
        => WriteRecoveryAsync(state, new RecoveryCopyTarget(path, null, false, null, null));

    /// <summary>
    /// The backup → near-crash snapshot, with the recovery completion from the shared contract. A copy older than the
    /// newest save (current, or one this queue has already written) is Skipped; a copy that can't be written at its
    /// target falls back to the per-user folder. The snapshot path is owner-generated in the working folder — or, for an
    /// unsaved project, wherever the first internal save will go, in which case `target.FolderMustExist` is what has the
    /// folder probed before the write instead of created by it.
    /// </summary>
    public Task<ProjectWriteResult> WriteRecoveryAsync(ProjectState state, RecoveryCopyTarget target)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentException.ThrowIfNullOrWhiteSpace(target.Path);
        // All three paths are made absolute up front, so comparisons with saved paths and snapshot
        // records later use one form.
        var normalized = target with
        {
            Path = Path.GetFullPath(target.Path),
            ProjectPath = target.ProjectPath is not null ? Path.GetFullPath(target.ProjectPath) : null,
            FallbackPath = target.FallbackPath is not null ? Path.GetFullPath(target.FallbackPath) : null,
        };
        return Enqueue(new Job(ProjectWriteKind.Recovery, normalized.Path, state, state.Owner, state.Revision)
        {
            Target = normalized,
        });
    }

    /// <summary>Removes a recovery copy, unless this owner has since written a newer one at the same path.</summary>
    public Task<ProjectWriteResult> DeleteRecoveryAsync(string path, object owner, long revision, bool probeFolder = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The owner is not null-checked; a null owner resolves to the shared anonymous record in
        // OwnerOf.
        return Enqueue(new Job(ProjectWriteKind.DeleteRecovery, Path.GetFullPath(path), null, owner, revision)
        {
            ProbeFolder = probeFolder,
        });
    }

    /// <summary>Drops queued — not running — auto saves (turning auto save off mid-project).</summary>
    public int CancelAutoSaves()
    {
        var cancelled = new List<Job>();
        lock (_gate)
        {
            // Next is read before Remove, because removing a node detaches it from the list.
            for (var node = _pending.First; node is not null;)
            {
                var next = node.Next;
                if (!node.Value.IsBarrier && node.Value.Kind == ProjectWriteKind.AutoSave)
                {
                    _pending.Remove(node);
                    cancelled.Add(node.Value);
                }

                node = next;
            }
        }

        // Completion happens outside the lock, so no continuation can run while _gate is held; the
        // running auto save, if any, is left to finish.
        foreach (var job in cancelled)
        {
            job.Complete(new ProjectWriteResult(ProjectWriteOutcome.Cancelled, job.Revision, default, null));
        }

        return cancelled.Count;
    }

    /// <summary>Waits until every write queued before this call has completed — including any the queue wasn't hearing
    /// because it was asleep when they were queued. A sweep of recovery copies left over from a crashed session belongs
    /// behind this barrier: the queue is asleep at startup, and a sweep that ran while it was would be racing the session
    /// that owns the copies.</summary>
    public Task WhenIdleAsync()
        => Enqueue(new Job(ProjectWriteKind.DeleteRecovery, "", null, null, 0)
        {
            IsBarrier = true,
        });

    /// <summary>
    /// Waits up to `timeout` for WhenIdleAsync and says whether it all got written. The unbounded wait is never what
    /// shutdown wants — a queue behind a folder that won't answer would hang on the backup it's trying to make work.
    /// </summary>
    public bool WaitUntilIdle(TimeSpan timeout)
    {
        try
        {
            // On timeout this returns false while the barrier stays queued and completes later.
            return WhenIdleAsync().Wait(timeout);
        }
        catch (AggregateException)
        {
            return true;
        }
    }

    private Task<ProjectWriteResult> Enqueue(Job job)
    {
        bool start;
        lock (_gate)
        {
            _pending.AddLast(job);
            // Only the caller that flips _pumping from false to true starts a pump; every other
            // caller just appends to the list and relies on the running pump.
            start = !_pumping;
            _pumping = true;
        }

        if (start)
        {
            // The task is discarded deliberately; PumpAsync turns any job exception into a result,
            // so it never ends faulted.
            _ = Task.Run(PumpAsync);
        }

        return job.Task;
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            Job job;
            lock (_gate)
            {
                var node = _pending.First;
                if (node is null)
                {
                    // Clearing the flag in the same lock that Enqueue takes means a job added
                    // right after this starts a fresh pump instead of being stranded.
                    _pumping = false;
                    return;
                }

                job = node.Value;
                _pending.RemoveFirst();
                _running = job;
            }

            ProjectWriteResult result;
            try
            {
                result = await RunAsync(job).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A fault that escaped RunAsync is reported as a single failed attempt rather than
                // lost.
                result = new ProjectWriteResult(ProjectWriteOutcome.Failed, job.Revision, default, exception, 1);
            }

            lock (_gate)
            {
                // _running is cleared before the task completes, so a caller that wakes on
                // completion finds its job gone from Has and Running.
                _running = null;
            }

            job.Complete(result);
        }
    }

    // ------------------------------------------------------------ job execution (worker thread)

    private async Task<ProjectWriteResult> RunAsync(Job job)
    {
        if (job.IsBarrier)
        {
            return new ProjectWriteResult(ProjectWriteOutcome.Skipped, 0, default, null);
        }

        // Looking up the owner here, on the pump, is what keeps _lastOwnerId and the owner table
        // single-threaded.
        var owner = OwnerOf(job.Owner);

        switch (job.Kind)
        {
            case ProjectWriteKind.Save:
            case ProjectWriteKind.AutoSave:
                return await SaveAsync(job, owner).ConfigureAwait(false);

            case ProjectWriteKind.Recovery:
                // Saved starts at -1, so revision 0 is written until a save lands. Example: after
                // a save of revision 5, a recovery of revision 4 or 5 is skipped and one of
                // revision 6 is written.
                if (job.Revision <= owner.Saved)
                {
                    // A save already put this (or later) content at the live path. Writing the old snapshot now, after
                    // a save already slid past it in the queue, would strand a copy older than the file itself.
                    return new ProjectWriteResult(ProjectWriteOutcome.Skipped, job.Revision, default, null);
                }

                // The copy has to say what the file it is a copy of looked like when this content was saved — that's
                // the question a crash asks afterwards.
                var header = job.Target.ProjectPath is { } projectPath
                    ? new RecoveryHeader(projectPath, BasedOn(projectPath, job.Target, owner),
                        UtcNow())
                    : null;
                // The first target honours the caller's folder-probe and keep-unknown-copy
                // choices; the fallback below ignores both.
                var first = await WriteRecoveryCopyAsync(job, owner, job.Target.Path, job.Target.FolderMustExist,
                    job.Target.KeepUnknownCopy, header).ConfigureAwait(false);
                // Anything short of a written copy falls back to the per-user folder; what went wrong at the first
                // target travels along as the cause.
                if (first.Outcome != ProjectWriteOutcome.Written
                    && job.Target.FallbackPath is { } fallbackPath)
                {
                    var second = await WriteRecoveryCopyAsync(job, owner,
                        fallbackPath, folderMustExist: false, keepUnknownCopy: false, header).ConfigureAwait(false);
                    // Attempts add up across both targets; for example, 4 failed attempts at the
                    // first target plus 1 at the fallback report 5.
                    return second with
                    {
                        FallbackCause = first.Error,
                        Attempts = first.Attempts + second.Attempts,
                    };
                }

                return first;

            default: // DeleteRecovery
                if (job.ProbeFolder)
                {
                    // A probe is used only when the caller asks for it, so a delete behind a
                    // folder that does not answer fails fast instead of blocking on the retry
                    // loop.
                    var folder = Path.GetDirectoryName(job.Path);
                    var probe = ProbeFolder(folder, FolderProbeTimeout);
                    if (probe is false)
                    {
                        // The folder isn't there, so neither is the copy.
                        return new ProjectWriteResult(ProjectWriteOutcome.Written, job.Revision, default, null, 1);
                    }

                    if (probe is null)
                    {
                        return Unreachable(job, folder);
                    }
                }

                // Without a probe, or when the folder exists, the delete is retried like any other
                // write.
                return await RetryAsync(job, () => DeleteRecovery(job.Path, owner, job.Revision)).ConfigureAwait(false);
        }
    }

    /// <summary>What the file the copy is a copy of looked like when this content was saved. The file itself, when it's
    /// readable; otherwise the stamp of this owner's newest save to that same path; and when nothing at all says,
    /// the stamp the caller saw going in.</summary>
    private ProjectFileStamp? BasedOn(string projectPath, RecoveryCopyTarget target, OwnerRevisions owner)
    {
        // A readable file on disk wins over any remembered stamp, since it is the actual current
        // file.
        var onDisk = ReadProjectStamp(projectPath, RecoveryCopies.StampReadTimeout);
        if (onDisk is { } stamp)
        {
            return stamp;
        }

        // The owner's remembered stamp counts only when its newest save went to this same project
        // path.
        return owner.SavedStamp is { } fresh && PathComparer.Equals(owner.SavedPath, projectPath)
            ? fresh
            : target.BasedOn;
    }

    private async Task<ProjectWriteResult> WriteRecoveryCopyAsync(Job job, OwnerRevisions owner,
        string path, bool folderMustExist, bool keepUnknownCopy, RecoveryHeader? header)
    {
        var folder = Path.GetDirectoryName(path);
        // A folder that must already exist is probed first (it may not answer at all); any other folder is created
        // on the attempt.
        if (folderMustExist)
        {
            // A probe that answers null means the folder gave no answer within the timeout, and
            // that is reported without ever trying the write.
            var probe = ProbeFolder(folder, FolderProbeTimeout);
            if (probe is null)
            {
                return Unreachable(job, folder);
            }

            if (probe is false)
            {
                // A folder the disk says isn't there.
                return new ProjectWriteResult(ProjectWriteOutcome.Failed, job.Revision, default,
                    new DirectoryNotFoundException($"The folder {folder} doesn't exist."), 1);
            }
        }

        // A copy somebody else wrote is somebody else's property: a crash recovery that finds it standing there asks
        // which copy it should report, and the answer to that crash must keep standing until it's answered — so this
        // write steps around it instead of overwriting it.
        if (keepUnknownCopy && IsUnknownCopy(path, owner))
        {
            // The step-around is reported as Failed, which sends RunAsync to the fallback path
            // when one is given.
            return new ProjectWriteResult(ProjectWriteOutcome.Failed, job.Revision, default,
                new RecoveryCopyInTheWayException(path, WrittenTimeOf(path)), 1);
        }

        // Stale temporary files beside this path are swept before the first write to it, and only
        // once per path for the life of the queue.
        SweepOnce(path);

        return await RetryAsync(job, () =>
        {
            if (!folderMustExist)
            {
                // The folder is recreated on every attempt, so a folder that vanished between
                // retries comes back.
                Directory.CreateDirectory(folder);
            }

            BeforeAttempt?.Invoke(job.Kind, path);
            ProjectSerializer.SaveRecoveryCopy(job.State, path, header);
            // Recorded only after the copy is written, so a failed attempt never claims the path
            // for this owner.
            _recoveryWritten[path] = (owner.Id, job.Revision);
            return new ProjectWriteResult(ProjectWriteOutcome.Written, job.Revision, default, null, 0, null, path);
        }).ConfigureAwait(false);
    }

    /// <summary>The file at `path` holds a snapshot this queue didn't write for this owner: something was already there,
    /// or it's from a crash whose question is still waiting to be asked. A copy this process wrote for the same owner is
    /// neither — it's the continuation of what's there.</summary>
    private bool IsUnknownCopy(string path, OwnerRevisions owner)
        => File.Exists(path) && (!_recoveryWritten.TryGetValue(path, out var written) || written.Owner != owner.Id);

    /// <summary>When a copy of someone else's says it was written — its header, or else its on-disk mark; null when
    /// neither can be read.</summary>
    private static DateTime? WrittenTimeOf(string path)
    {
        try
        {
            // The header's WrittenUtc is preferred; the file's last-write time is used when the
            // header is missing or has no time.
            return ProjectSerializer.ReadRecoveryHeader(path)?.WrittenUtc ?? File.GetLastWriteTimeUtc(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private ProjectWriteResult Unreachable(Job job, string folder) => new(ProjectWriteOutcome.Failed, job.Revision, default,
        new FolderNotAnsweringException(folder, FolderProbeTimeout), 1);

    private async Task<ProjectWriteResult> SaveAsync(Job job, OwnerRevisions owner)
    {
        var auto = job.Kind == ProjectWriteKind.AutoSave;
        // Only auto saves are skipped this way; a manual save always writes, even at an older
        // revision.
        if (auto && job.Revision <= owner.Saved)
        {
            // Out from under its own debounce: a manual save of this revision has already completed.
            return new ProjectWriteResult(ProjectWriteOutcome.Skipped, job.Revision, default, null);
        }

        SweepOnce(job.Path);

        return await RetryAsync(job, () =>
        {
            if (auto)
            {
                // The stamp is re-read inside the attempt, so each retry compares against the file
                // as it is at that moment.
                var onDisk = ProjectFileStamp.TryRead(job.Path);
                if (onDisk is null)
                {
                    // DirectoryNotFoundException is an IOException, so a missing folder is retried
                    // as temporary rather than reported as ChangedOutside.
                    if (!Directory.Exists(Path.GetDirectoryName(job.Path)))
                    {
                        // A watched folder that's gone (or unreachable).
                        throw new DirectoryNotFoundException($"The folder {Path.GetDirectoryName(job.Path)} can't be reached.");
                    }

                    // The folder is there but the file is not, which means it was moved or deleted
                    // outside this queue.
                    return new ProjectWriteResult(ProjectWriteOutcome.ChangedOutside, job.Revision, default, null);
                }

                // A null ExpectedStamp never matches an existing file, so an auto save with no
                // expected stamp always reports ChangedOutside.
                if (job.ExpectedStamp != onDisk)
                {
                    return new ProjectWriteResult(ProjectWriteOutcome.ChangedOutside, job.Revision, onDisk, null);
                }
            }

            BeforeAttempt?.Invoke(job.Kind, job.Path);
            ProjectSerializer.Save(job.State, job.Path);

            // Saved only moves forward, so a lower-revision save does not reopen skipped work;
            // SavedPath and SavedStamp below, however, follow the latest write whatever its
            // revision.
            if (job.Revision > owner.Saved)
            {
                owner.Saved = job.Revision;
            }

            var stamp = ProjectFileStamp.TryRead(job.Path);
            owner.SavedPath = job.Path;
            owner.SavedStamp = stamp;

            // A snapshot that won't delete (antivirus holding it, say) doesn't fail a save that landed: the first such
            // failure is reported alongside the success.
            Exception? cleanupFailure = null;
            foreach (var snapshot in job.DeleteAfter)
            {
                try
                {
                    // The save's revision is passed on, so a snapshot this owner rewrote at a
                    // later revision survives the cleanup.
                    DeleteRecovery(snapshot, owner, job.Revision);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    cleanupFailure ??= exception;
                }
            }

            return new ProjectWriteResult(ProjectWriteOutcome.Written, job.Revision, stamp, null, 0, cleanupFailure);
        }).ConfigureAwait(false);
    }

    private ProjectWriteResult DeleteRecovery(string path, OwnerRevisions owner, long revision)
    {
        // Example: this owner wrote revision 7 at the path; a delete for revision 5 is skipped,
        // while one for 7 or later removes it. A copy written by another owner is deleted
        // regardless.
        if (_recoveryWritten.TryGetValue(path, out var written) && written.Owner == owner.Id && written.Revision > revision)
        {
            // This owner has since written a newer copy here; it isn't the one the caller meant to delete.
            return new ProjectWriteResult(ProjectWriteOutcome.Skipped, revision, default, null);
        }

        BeforeAttempt?.Invoke(ProjectWriteKind.DeleteRecovery, path);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // The record is dropped even when the file was already gone, so a later copy at this path
        // counts as foreign until this queue writes it again.
        _recoveryWritten.Remove(path);
        return new ProjectWriteResult(ProjectWriteOutcome.Written, revision, default, null);
    }

    private async Task<ProjectWriteResult> RetryAsync(Job job, Func<ProjectWriteResult> attempt)
    {
        var attempts = 1;
        while (true)
        {
            try
            {
                // Every result an attempt returns, ChangedOutside included, is final; only
                // exceptions are retried, and the attempt count is stamped over whatever the
                // attempt reported.
                return attempt() with
                {
                    Attempts = attempts
                };
            }
            catch (Exception exception) when (IsTemporary(exception) && attempts <= Retries)
            {
                await Task.Delay(RetryDelay).ConfigureAwait(false);
                attempts++;
            }
            catch (Exception exception)
            {
                return new ProjectWriteResult(ProjectWriteOutcome.Failed, job.Revision, default, exception, attempts);
            }
        }
    }

    private static bool IsTemporary(Exception exception)
        => exception is IOException && !ProjectWriteResult.IsDiskFull(exception);

    private void SweepOnce(string path)
    {
        if (_swept.Add(path))
        {
            AtomicFile.SweepStaleTemps(path, StaleTempAge);
        }
    }

    private OwnerRevisions OwnerOf(object? owner)
        => _owners.GetValue(owner ?? _anonymousOwner, _ => new OwnerRevisions(++_lastOwnerId));

    private sealed class OwnerRevisions(long id)
    {
        public long Id { get; } = id;
        /// <summary>
        /// -1 sits below every revision, so before any save nothing is skipped on revision grounds.
        /// </summary>
        public long Saved { get; set; } = -1;
        // The location and stamp of the newest save, kept so a snapshot can vouch for the on-disk mark it was keyed on
        // when the file itself can't be read.
        public string? SavedPath { get; set; }
        public ProjectFileStamp? SavedStamp { get; set; }
    }

    private sealed class Job(ProjectWriteKind kind, string path, ProjectState? state, object? owner, long revision)
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting a job never runs inline on the pump
        /// thread and cannot stall the queue.
        /// </summary>
        private readonly TaskCompletionSource<ProjectWriteResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ProjectWriteKind Kind { get; } = kind;
        public string Path { get; } = path;
        public ProjectState? State { get; } = state;
        public object? Owner { get; } = owner;
        public long Revision { get; } = revision;
        public ProjectFileStamp? ExpectedStamp { get; init; }
        public IReadOnlyList<string> DeleteAfter { get; init; } = [];
        public RecoveryCopyTarget? Target { get; init; }
        public bool ProbeFolder { get; init; }
        public bool IsBarrier { get; init; }

        public Task<ProjectWriteResult> Task => _completion.Task;

        /// <summary>
        /// TrySetResult makes a second completion harmless; the first result stands.
        /// </summary>
        public void Complete(ProjectWriteResult result) => _completion.TrySetResult(result);
    }
}
