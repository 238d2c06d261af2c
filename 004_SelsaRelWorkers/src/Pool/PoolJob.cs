/*
 * One job the pool has accepted: its request and routing facts, fixed at creation, plus the
 * mutable bookkeeping the pool keeps under its lock while the job is queued, running, pinned to a
 * restarting slot or finished. The task the caller awaits completes asynchronously, so no
 * continuation runs on the thread that finished the job.
 */
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Pool;

/// <summary>A queued or running pool job. Every mutable member is guarded by the pool's lock.</summary>
internal sealed class PoolJob
{
    public PoolJob(long id, JobKind kind, JobPriority priority, JobRequest request, string? sourcePath,
        int? sourcePageIndex, string? subject, CancellationToken cancellationToken)
    {
        Id = id;
        Kind = kind;
        Priority = priority;
        Request = request;
        SourcePath = sourcePath;
        SourcePageIndex = sourcePageIndex;
        Subject = subject;
        CancellationToken = cancellationToken;
    }

    public long Id { get; }
    public JobKind Kind { get; }
    public JobPriority Priority { get; }
    public JobRequest Request { get; }
    public string? SourcePath { get; }
    public int? SourcePageIndex { get; }

    /// <summary>What the job produces, such as a write job's output path.</summary>
    public string? Subject { get; }
    public CancellationToken CancellationToken { get; }

    /// <summary>The job's own watchdog settings; null uses the pool's.</summary>
    public WatchdogSettings? Watchdog { get; init; }

    public TaskCompletionSource<JobResponse> Completion { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The job's node in its queue while it waits there.</summary>
    public LinkedListNode<PoolJob>? QueueNode { get; set; }

    /// <summary>The slot running the job.</summary>
    public WorkerSlot? Slot { get; set; }

    /// <summary>The slot whose next worker is reserved for the job's retry.</summary>
    public WorkerSlot? PinnedTo { get; set; }
    public CancellationTokenRegistration Registration { get; set; }

    /// <summary>Set once the job's outcome is decided, before its task completes.</summary>
    public bool Finished { get; set; }
    public bool Canceled { get; set; }

    /// <summary>A cancelled job runs in export mode so its worker notices the cancellation soon.</summary>
    public bool CancelBoost { get; set; }

    /// <summary>How many times the job was handed to a worker.</summary>
    public int Attempts { get; set; }

    /// <summary>Stopwatch timestamp of the current attempt's start.</summary>
    public long StartedTimestamp { get; set; }
    public DateTime StartedUtc { get; set; }
    public JobWatch? Watch { get; set; }

    /// <summary>Whether any attempt ran in background mode.</summary>
    public bool RanInBackground { get; set; }

    /// <summary>Why the first attempt failed, once it has.</summary>
    public string? FirstFailure { get; set; }
}
