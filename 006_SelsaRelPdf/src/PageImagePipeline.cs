/*
 * Caches converted page images and coordinates the render jobs behind them, with all shared state
 * changed only while holding _gate. A request is first looked up in the LRU cache. On a miss,
 * StartLocked queues a scheduler job and records it in _inFlight, where later GetAsync callers and
 * Prefetch join it instead of starting another. When the job ends, OnRendered converts the pixels,
 * caches the image if this job is still the registered one, and completes the shared task. Waiter
 * counts and the current prefetch set decide whether a job that is still queued gets cancelled as
 * unwanted.
 */
namespace SelsaRel.Pdf;

/// <summary>
/// Keeps converted renders in a least-recently-used cache bounded by a byte budget.
/// Identical requests share one worker job. Queued work that no caller or prefetch still wants is cancelled.
/// </summary>
public sealed class PageImagePipeline<TImage> : IDisposable where TImage : class
{
    /// <summary>
    /// Size is stored so that removal subtracts exactly what was added to _cachedBytes.
    /// </summary>
    private sealed record CacheEntry(RenderRequest Request, TImage Image, long Size);

    /// <summary>
    /// One shared render job. Waiters counts callers awaiting through WaitAsync, and Prefetched
    /// marks membership in the current prefetch set; while either holds, the job is never cancelled
    /// as unwanted.
    /// </summary>
    private sealed class InFlight(RenderRequest request, RenderJob job, RenderPriority priority)
    {
        public RenderRequest Request { get; } = request;
        public RenderJob Job { get; } = job;
        /// <summary>
        /// Continuations of awaiting callers don't run inline on the thread that completes the job.
        /// </summary>
        public TaskCompletionSource<TImage> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public RenderPriority Priority { get; set; } = priority;
        public int Waiters { get; set; }
        public bool Prefetched { get; set; }
    }

    private readonly RenderScheduler _scheduler;
    private readonly Func<RenderedPage, TImage> _converter;
    private readonly Func<TImage, long> _sizeOf;
    private readonly long _budgetBytes;
    private readonly object _gate = new();
    /// <summary>
    /// _cache and _lru always hold the same entries. The head of _lru is the most recently used
    /// entry and the tail is evicted first.
    /// </summary>
    private readonly Dictionary<RenderRequest, LinkedListNode<CacheEntry>> _cache = [];
    private readonly LinkedList<CacheEntry> _lru = [];
    private readonly Dictionary<RenderRequest, InFlight> _inFlight = [];
    /// <summary>
    /// Maps each request in the latest prefetch set to its job; an entry leaves when its job
    /// finishes or the set is replaced.
    /// </summary>
    private readonly Dictionary<RenderRequest, InFlight> _prefetched = [];
    private long _cachedBytes;
    private bool _disposed;

    public PageImagePipeline(RenderScheduler scheduler, Func<RenderedPage, TImage> converter, Func<TImage, long> sizeOf, long budgetBytes)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(converter);
        ArgumentNullException.ThrowIfNull(sizeOf);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(budgetBytes);
        _scheduler = scheduler;
        _converter = converter;
        _sizeOf = sizeOf;
        _budgetBytes = budgetBytes;
    }

    public long CachedBytes { get { lock (_gate) return _cachedBytes; } }

    /// <summary>
    /// A hit also marks the entry most recently used; a miss never starts work.
    /// </summary>
    public bool TryGet(RenderRequest request, out TImage image)
    {
        lock (_gate)
        {
            if (_cache.TryGetValue(request, out var node))
            {
                Touch(node);
                image = node.Value.Image;
                return true;
            }
        }
        image = null!;
        return false;
    }

    /// <summary>Returns a cached image or starts a render. Cancelling the awaiting caller does not erase a job it shares.</summary>
    public Task<TImage> GetAsync(RenderRequest request, RenderPriority priority, CancellationToken cancellationToken = default)
    {
        InFlight flight;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A cache hit is returned even when the token is already cancelled.
            if (_cache.TryGetValue(request, out var node))
            {
                Touch(node);
                return Task.FromResult(node.Value.Image);
            }
            // An already-cancelled token starts no job.
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<TImage>(cancellationToken);
            if (_inFlight.TryGetValue(request, out flight!))
            {
                // A priority that compares at or above the current one promotes the shared job; a
                // lower one never demotes it.
                if (priority >= flight.Priority)
                {
                    flight.Priority = priority;
                    _scheduler.Promote(flight.Job, priority);
                }
            }
            else
            {
                flight = StartLocked(request, priority);
            }
            // Without a cancellable token this count is never decremented, so that job is never
            // cancelled as unwanted.
            flight.Waiters++;
        }

        // Cancellable callers go through WaitAsync, which gives back their waiter count on every
        // outcome.
        return cancellationToken.CanBeCanceled ? WaitAsync(flight, cancellationToken) : flight.Completion.Task;
    }

    public void Prefetch(IReadOnlyList<RenderRequest> requests) => Prefetch(requests, RenderPriority.Normal);

    /// <summary>Replaces the entire prefetch set; omitted pages lose their prefetch retention, including promotions from <see cref="GetAsync"/>.</summary>
    public void Prefetch(IReadOnlyList<RenderRequest> requests, RenderPriority priority)
    {
        ArgumentNullException.ThrowIfNull(requests);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Duplicates collapse here, and a request present in both the old and new sets keeps
            // its job as it is.
            var wanted = new HashSet<RenderRequest>(requests);
            List<InFlight>? releasedPromotions = null;
            // Omitted jobs are collected first because _prefetched can't change while it is being
            // enumerated.
            foreach (var (request, flight) in _prefetched)
            {
                if (!wanted.Contains(request))
                    (releasedPromotions ??= []).Add(flight);
            }
            if (releasedPromotions is not null)
                foreach (var flight in releasedPromotions)
                {
                    _prefetched.Remove(flight.Request);
                    flight.Prefetched = false;
                    // The job is cancelled only if it has no waiters, hasn't finished, and the
                    // scheduler still holds it queued.
                    ReleaseIfUnwantedLocked(flight);
                }

            // Walking backwards means requests[0] is touched last and ends up as the most recently
            // used cache entry; missing pages are enqueued in reverse list order.
            for (var i = requests.Count - 1; i >= 0; i--)
            {
                var request = requests[i];
                if (_cache.TryGetValue(request, out var node))
                {
                    Touch(node);
                    continue;
                }
                if (!_inFlight.TryGetValue(request, out var flight))
                    flight = StartLocked(request, priority);
                else if (priority >= flight.Priority)
                {
                    flight.Priority = priority;
                    _scheduler.Promote(flight.Job, priority);
                }
                flight.Prefetched = true;
                _prefetched[request] = flight;
            }
        }
    }

    public void Invalidate(int sourceId, int pageIndex)
    {
        lock (_gate)
        {
            // next is read before removal because RemoveLocked unlinks the node. Every cached
            // variant of the page matches, whatever its size, quality or rotation.
            for (var node = _lru.First; node is not null;)
            {
                var next = node.Next;
                var request = node.Value.Request;
                if (request.SourceId == sourceId && request.PageIndex == pageIndex)
                    RemoveLocked(node);
                node = next;
            }
            // Detached jobs still finish for their waiters, but their images aren't cached because
            // ForgetLocked then fails its identity check.
            DetachInFlightLocked(f => f.Request.SourceId == sourceId && f.Request.PageIndex == pageIndex);
        }
    }

    public void Clear() { lock (_gate) ClearLocked(); }

    /// <summary>Clears and rejects later requests.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            ClearLocked();
        }
    }

    private void ClearLocked()
    {
        _cache.Clear();
        _lru.Clear();
        _cachedBytes = 0;
        foreach (var f in _prefetched.Values) f.Prefetched = false;
        _prefetched.Clear();
        DetachInFlightLocked(_ => true);
    }

    private InFlight StartLocked(RenderRequest request, RenderPriority priority)
    {
        var job = _scheduler.Enqueue(request, priority);
        var flight = new InFlight(request, job, priority);
        // The entry is registered, with the lock still held, before the continuation exists, so
        // OnRendered always finds it unless it has been detached or released meanwhile.
        _inFlight.Add(request, flight);
        // CancellationToken.None and the default scheduler make this run on a pool thread for
        // every outcome of the job.
        _ = job.Task.ContinueWith(static (task, state) =>
        {
            var (pipeline, current) = ((PageImagePipeline<TImage>, InFlight))state!;
            pipeline.OnRendered(task, current);
        }, (this, flight), CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default);
        return flight;
    }

    private void OnRendered(Task<RenderedPage> task, InFlight flight)
    {
        // Failed or cancelled jobs are forgotten first, so the next request starts a fresh render
        // instead of joining a dead one.
        if (task.IsCanceled) { Forget(flight); flight.Completion.TrySetCanceled(); return; }
        if (task.IsFaulted) { Forget(flight); flight.Completion.TrySetException(task.Exception!.InnerExceptions); return; }

        TImage image;
        long size;
        try
        {
            // The pixel buffer returns to the pool when this block ends, so the converter must
            // copy anything the image keeps.
            using var rendered = task.Result;
            image = _converter(rendered);
            size = _sizeOf(image);
        }
        catch (Exception x) { Forget(flight); flight.Completion.TrySetException(x); return; }

        // The image is cached only while this job is still registered and the pipeline is open;
        // waiters receive it either way, outside the lock.
        lock (_gate)
        {
            if (ForgetLocked(flight) && !_disposed) AddLocked(flight.Request, image, size);
        }
        flight.Completion.TrySetResult(image);
    }

    private async Task<TImage> WaitAsync(InFlight flight, CancellationToken cancellationToken)
    {
        try { return await flight.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false); }
        finally
        {
            // This runs on success, failure and cancellation alike; once Completion is done, the
            // release step is skipped.
            lock (_gate) { flight.Waiters--; ReleaseIfUnwantedLocked(flight); }
        }
    }

    private void ReleaseIfUnwantedLocked(InFlight flight)
    {
        if (flight.Waiters > 0 || flight.Prefetched || flight.Completion.Task.IsCompleted) return;
        if (_scheduler.TryCancelQueued(flight.Job)) ForgetLocked(flight);
    }

    private void DetachInFlightLocked(Func<InFlight, bool> match)
    {
        // Matches are gathered before removal because _inFlight can't change during enumeration.
        List<InFlight>? matches = null;
        foreach (var value in _inFlight.Values)
            if (match(value)) (matches ??= []).Add(value);
        if (matches is null) return;

        foreach (var flight in matches)
        {
            _inFlight.Remove(flight.Request);
            if (_prefetched.Remove(flight.Request)) flight.Prefetched = false;
            // Jobs that have waiters keep running so those callers still get a result.
            if (flight.Waiters == 0) _scheduler.TryCancelQueued(flight.Job);
        }
    }

    private void Forget(InFlight flight) { lock (_gate) ForgetLocked(flight); }

    private bool ForgetLocked(InFlight flight)
    {
        // The identity check stops a stale job from removing a newer job registered for the same
        // request; the return value tells whether this job was still current.
        if (!_inFlight.TryGetValue(flight.Request, out var current) || current != flight) return false;
        _inFlight.Remove(flight.Request);
        if (_prefetched.TryGetValue(flight.Request, out var prefetched) && prefetched == flight) _prefetched.Remove(flight.Request);
        return true;
    }

    private void AddLocked(RenderRequest request, TImage image, long size)
    {
        // A fresh result for a cached request replaces the old entry and its byte count.
        if (_cache.TryGetValue(request, out var previous)) RemoveLocked(previous);
        // An item larger than the budget is still handed to callers, but it is not retained.
        if (size > _budgetBytes) return;

        // The new entry goes to the head and eviction takes from the tail until the total is
        // within budget; since the new entry fits the budget, it is never evicted itself. Example:
        // with a budget of 100 and 70 cached (oldest 40, then 30), adding 50 gives 120, and
        // evicting the 40 leaves 80.
        var node = _lru.AddFirst(new CacheEntry(request, image, size));
        _cache.Add(request, node);
        _cachedBytes += size;
        while (_cachedBytes > _budgetBytes && _lru.Last is { } victim) RemoveLocked(victim);
    }

    private void RemoveLocked(LinkedListNode<CacheEntry> node)
    {
        _lru.Remove(node);
        _cache.Remove(node.Value.Request);
        _cachedBytes -= node.Value.Size;
    }

    private void Touch(LinkedListNode<CacheEntry> node)
    {
        // The same node is relinked at the head, so its _cache entry stays valid.
        if (node != _lru.First) { _lru.Remove(node); _lru.AddFirst(node); }
    }
}
