/*
 * Runs page renders on a small, fixed set of background threads. Queued jobs wait in one FIFO list
 * per priority, and a free worker always takes the oldest job of the highest priority. A queued
 * job can be promoted, which moves it to the back of the higher list, or cancelled, which only
 * succeeds while no worker has taken it. Every job moves New → Queued → Running, or to Cancelled
 * from Queued; its task completes with the rendered page, the render's exception, or as
 * cancelled. All queue state changes under _gate.
 */
namespace SelsaRel.Pdf;

/// <summary>One render handed to a <see cref="RenderScheduler"/>.</summary>
public sealed class RenderJob
{
    internal RenderJob(RenderRequest request, RenderPriority priority)
    {
        Request = request;
        Priority = priority;
    }

    public RenderRequest Request { get; }
    public RenderPriority Priority { get; internal set; }

    /// <summary>Completes with the page, the render's failure, or as cancelled; the caller disposes the page.</summary>
    public Task<RenderedPage> Task => Completion.Task;

    internal JobState State { get; set; } = JobState.New;
    /// <summary>The job's place in its priority's queue while it is queued.</summary>
    internal LinkedListNode<RenderJob>? Node { get; set; }
    internal TaskCompletionSource<RenderedPage> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// Renders pages through a <see cref="PageRenderer"/> on a bounded set of worker threads, highest
/// priority first.
/// </summary>
public sealed class RenderScheduler : IDisposable
{
    /// <summary>PDFium serialises the renders themselves, so a second worker only overlaps the bookkeeping around them.</summary>
    private const int DefaultWorkers = 2;

    private readonly PageRenderer _renderer;
    private readonly object _gate = new();
    /// <summary>Indexed by <see cref="RenderPriority"/>: Low, Normal, High.</summary>
    private readonly LinkedList<RenderJob>[] _queues = [new(), new(), new()];
    private readonly Thread[] _workers;
    private bool _disposed;

    public RenderScheduler(PageRenderer renderer) : this(renderer, DefaultWorkers)
    {
    }

    internal RenderScheduler(PageRenderer renderer, int workers)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(workers);
        _renderer = renderer;
        _workers = new Thread[workers];
        for (int i = 0; i < workers; i++)
        {
            _workers[i] = new Thread(Work) { IsBackground = true, Name = $"Page render {i + 1}" };
            _workers[i].Start();
        }
    }

    /// <summary>Queues a render; its <see cref="RenderJob.Task"/> completes when it has run.</summary>
    public RenderJob Enqueue(RenderRequest request, RenderPriority priority)
    {
        var job = new RenderJob(request, priority);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            job.Node = Queue(priority).AddLast(job);
            job.State = JobState.Queued;
            Monitor.Pulse(_gate);
        }

        return job;
    }

    /// <summary>Raises a queued job to <paramref name="priority"/>; a lower priority, or a job no longer queued, is left as it is.</summary>
    public void Promote(RenderJob job, RenderPriority priority)
    {
        ArgumentNullException.ThrowIfNull(job);
        lock (_gate)
        {
            if (job.State != JobState.Queued || priority <= job.Priority)
                return;

            Queue(job.Priority).Remove(job.Node!);
            job.Priority = priority;
            Queue(priority).AddLast(job.Node!);
        }
    }

    /// <summary>Cancels a job that no worker has taken yet; false once it runs or has ended.</summary>
    public bool TryCancelQueued(RenderJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        lock (_gate)
        {
            if (job.State != JobState.Queued)
                return false;

            Queue(job.Priority).Remove(job.Node!);
            job.Node = null;
            job.State = JobState.Cancelled;
        }

        job.Completion.TrySetCanceled();
        return true;
    }

    /// <summary>Cancels every queued job and stops the workers once their current render ends.</summary>
    public void Dispose()
    {
        var cancelled = new List<RenderJob>();
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            foreach (var queue in _queues)
            {
                foreach (var job in queue)
                {
                    job.Node = null;
                    job.State = JobState.Cancelled;
                    cancelled.Add(job);
                }

                queue.Clear();
            }

            Monitor.PulseAll(_gate);
        }

        foreach (var job in cancelled)
            job.Completion.TrySetCanceled();
    }

    private LinkedList<RenderJob> Queue(RenderPriority priority) => _queues[Math.Clamp((int)priority, 0, _queues.Length - 1)];

    private void Work()
    {
        while (true)
        {
            RenderJob job;
            lock (_gate)
            {
                while (!_disposed && _queues.All(q => q.Count == 0))
                    Monitor.Wait(_gate);
                if (_disposed)
                    return;

                var queue = _queues.Last(q => q.Count > 0);
                job = queue.First!.Value;
                queue.RemoveFirst();
                job.Node = null;
                job.State = JobState.Running;
            }

            try
            {
                job.Completion.TrySetResult(_renderer.Render(job.Request));
            }
            catch (OperationCanceledException)
            {
                job.Completion.TrySetCanceled();
            }
            catch (Exception ex)
            {
                job.Completion.TrySetException(ex);
            }
        }
    }
}
