/*
 * Builds the export monitor from an ExportMonitorContext, filling each member the context leaves
 * null with a default: options from the environment, this computer's counters, and a fresh
 * stopwatch clock. Create hands the resolved counters, options and clock to one MonitorSampler,
 * along with the context itself, and wraps that sampler in a SamplingExportMonitor running at the
 * options' interval. IdleExportMonitor keeps only a running flag and a disposed flag under one
 * lock, and it never has a sample or raises an event.
 */
using System.Diagnostics;
using SelsaRel.Workers;

namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// What the monitor needs to measure. Every member is optional so a test can drive the monitor with nothing but
/// a worker source and a clock.
/// </summary>
public sealed record ExportMonitorContext
{
    /// <summary>The workers to measure. Read once per sample; any worker may have died since the last one.</summary>
    public Func<IReadOnlyList<WorkerResources>> SampleWorkers { get; init; } = static () => [];

    /// <summary>Free space on the host and the worker disks. Null for a monitor that should not measure space.</summary>
    public Func<FreeSpaceReading>? ReadFreeSpace { get; init; }

    /// <summary>Machine counters. Null means read this computer's OS counters, and the right choice in the app.</summary>
    public IMachineCounters? Counters { get; init; }

    /// <summary>The monitor's clock, a stopwatch. Null means a real one; tests pass a clock they advance.</summary>
    public Func<TimeSpan>? Clock { get; init; }

    /// <summary>Tuning. Null means <see cref="ExportMonitorOptions.FromEnvironment"/>.</summary>
    public ExportMonitorOptions? Options { get; init; }
}

/// <summary>
/// Builds the export monitor.
/// </summary>
public static class ExportMonitor
{
    /// <summary>
    /// Builds the monitor. The monitor is returned <b>stopped</b>: the caller owns its life and
    /// decides when to sample.
    /// </summary>
    public static IExportMonitor Create(ExportMonitorContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // FromEnvironment is called again on every Create whose context leaves Options null, so
        // each monitor reads the tuning current at its creation.
        var options = context.Options ?? ExportMonitorOptions.FromEnvironment();
        var counters = context.Counters ?? MachineCounters.ForThisComputer();
        // Each Create without a clock starts its own stopwatch, so every monitor measures time
        // from its own zero.
        var clock = context.Clock ?? StopwatchClock();
        // The sampler gets the whole context as well as the resolved defaults, so it is the one
        // that reads SampleWorkers and ReadFreeSpace.
        var sampler = new MonitorSampler(counters, context, options, clock);

        // The monitor's sampling period is options.Interval; the context has no separate interval.
        return new SamplingExportMonitor(sampler, options.Interval);
    }

    private static Func<TimeSpan> StopwatchClock()
    {
        // The stopwatch starts when the clock is made, inside Create, so elapsed time counts from
        // construction rather than from Start.
        var watch = Stopwatch.StartNew();
        return () => watch.Elapsed;
    }
}

/// <summary>
/// The monitor withdrawn by <c>SELSAREL_EXPORT_MONITOR=off</c>. Identical behaviour to a real monitor that never
/// samples, so nothing downstream checks a flag: the panel renders nothing, the header names no processors, and
/// the monitor costs no thread.
/// </summary>
internal sealed class IdleExportMonitor : IExportMonitor
{
    /// <summary>
    /// One lock guards both flags, so IsRunning, Start, Stop and Dispose always see the pair in a
    /// consistent state.
    /// </summary>
    private readonly object _gate = new();
    private bool _running;
    private bool _disposed;

    public IdleExportMonitor(TimeSpan interval)
    {
        Interval = interval;
    }

    public TimeSpan Interval { get; }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _running;
            }
        }
    }

    /// <summary>Always empty. The panel keys off emptiness and collapses to nothing.</summary>
    public MonitorSample? Latest => null;

    /// <summary>Never raised: there is nothing to sample.</summary>
    public event EventHandler<MonitorSample>? Sampled
    {
        // The accessors store nothing, so subscribing keeps no reference to the handler or its
        // target.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public void Start()
    {
        lock (_gate)
        {
            // Start is the only member that throws after disposal; Stop and Dispose can be called
            // any number of times.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _running = true; // idempotent, as the live monitor is
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        lock (_gate)
        {
            _running = false;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose also clears the running flag, so IsRunning reads false once the monitor is
            // disposed.
            _running = false;
            _disposed = true;
        }
    }
}
