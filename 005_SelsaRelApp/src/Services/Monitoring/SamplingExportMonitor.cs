/*
 * Runs one MonitorSampler on a thread of its own. Start begins a run: the first sample is taken at
 * once with the start flag, and one more every interval until Stop. Each sample becomes Latest and
 * is raised through Sampled on that thread; a handler's exception is logged once and never ends
 * the sampling. Stop waits for the thread, so the sampler is never used by two threads at once.
 */
namespace SelsaRel.App.Services.Monitoring;

/// <summary>The live export monitor: a sampler taken once per <see cref="Interval"/> on a background thread.</summary>
internal sealed class SamplingExportMonitor : IExportMonitor
{
    private readonly MonitorSampler _sampler;
    /// <summary>Guards the thread, its stop signal and the disposed flag.</summary>
    private readonly object _gate = new();
    private Thread? _thread;
    private ManualResetEventSlim? _stop;
    private MonitorSample? _latest;
    private bool _disposed;
    private int _loggedHandlerFailure;

    public SamplingExportMonitor(MonitorSampler sampler, TimeSpan interval)
    {
        _sampler = sampler ?? throw new ArgumentNullException(nameof(sampler));
        Interval = interval;
    }

    public TimeSpan Interval { get; }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _thread is not null;
            }
        }
    }

    public MonitorSample? Latest => Volatile.Read(ref _latest);

    public event EventHandler<MonitorSample>? Sampled;

    /// <inheritdoc />
    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_thread is not null)
            {
                return;
            }

            var stop = _stop = new ManualResetEventSlim();
            _thread = new Thread(() => Run(stop)) { IsBackground = true, Name = "Export monitor" };
            _thread.Start();
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        Thread? thread;
        ManualResetEventSlim? stop;
        lock (_gate)
        {
            (thread, stop) = (_thread, _stop);
            (_thread, _stop) = (null, null);
        }

        if (thread is null || stop is null)
        {
            return;
        }

        stop.Set();
        // A handler that stops the monitor from the sampling thread must not wait for itself.
        if (thread != Thread.CurrentThread)
        {
            thread.Join();
        }

        stop.Dispose();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        Stop();
    }

    private void Run(ManualResetEventSlim stop)
    {
        var start = true;
        do
        {
            var sample = _sampler.Take(start);
            start = false;
            Volatile.Write(ref _latest, sample);
            try
            {
                Sampled?.Invoke(this, sample);
            }
            catch (Exception ex)
            {
                if (Interlocked.Exchange(ref _loggedHandlerFailure, 1) == 0)
                {
                    AppLog.Warn("Export monitor: handling a sample failed", ex);
                }
            }
        }
        while (!stop.Wait(Interval));
    }
}
