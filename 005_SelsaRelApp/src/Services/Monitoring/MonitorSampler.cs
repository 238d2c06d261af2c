/*
 * Builds each MonitorSample by comparing the current readings with those of the previous call.
 * Busy fractions, CPU share and write rate all come from differences over the elapsed interval.
 * Take reads the clock, the cached processor layout, the processor times, this process and the
 * workers, and passes the process readings to ProcessDeltas. It then stores the times and the time
 * stamp for the next call. The layout, previous times, previous time stamp, sequence and peak
 * memory carry over between calls, so Take must run on one thread only. Every reading goes through
 * Read, which turns a failure into a fallback and logs each kind of failure once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SelsaRel.Workers;

namespace SelsaRel.App.Services.Monitoring
{
    /// <summary>
    /// Turns machine readings into <see cref="MonitorSample"/>s. <b>Single-threaded</b>: the sampler of
    /// <see cref="ExportMonitor"/> takes one at a time, and everything here relies on that.
    /// </summary>
    internal sealed partial class MonitorSampler
    {
        private readonly IMachineCounters _counters;
        private readonly ExportMonitorContext _context;
        private readonly ExportMonitorOptions _options;
        private readonly Func<TimeSpan> _clock;
        private readonly ProcessDeltas _processes = new();
        /// <summary>
        /// Names of readings whose failure has already been logged; Read adds to it, so each kind
        /// of failure warns only once per sampler.
        /// </summary>
        private readonly HashSet<string> _loggedFailures = new(StringComparer.Ordinal);
        /// <summary>
        /// Identifies this process among the readings given to ProcessDeltas, alongside the
        /// workers' own process ids.
        /// </summary>
        private readonly int _ownProcessId = Environment.ProcessId;

        /// <summary>
        /// Read on the first Take and kept for the sampler's lifetime. ProcessorHistory restarts
        /// its series when the layout instance changes, so reusing this one instance keeps its
        /// graph continuous.
        /// </summary>
        private ProcessorLayout? _layout;
        /// <summary>
        /// The previous sample's processor times, the starting point of the next difference.
        /// </summary>
        private ProcessorTimesReading _previousTimes = ProcessorTimesReading.None;
        /// <summary>
        /// Null until the first sample; while it is null, the next sample counts as lost.
        /// </summary>
        private TimeSpan? _previousAt;
        private long _sequence;
        /// <summary>
        /// Largest private-byte total seen in the current run; cleared when a run starts.
        /// </summary>
        private long? _peakPrivateBytes;
        /// <summary>
        /// The source last logged. It is null until the first log line, which is written as Info;
        /// later changes are written as Warn.
        /// </summary>
        private ProcessorSource? _loggedSource;

        public MonitorSampler(
            IMachineCounters counters, ExportMonitorContext context, ExportMonitorOptions options, Func<TimeSpan> clock)
        {
            _counters = counters ?? throw new ArgumentNullException(nameof(counters));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        public ExportMonitorOptions Options => _options;

        public ProcessorLayout? Layout => _layout;

        /// <summary>Takes one sample. <paramref name="start"/> begins a run: its span is not counted and the
        /// peak memory is reset.</summary>
        public MonitorSample Take(bool start)
        {
            // If the clock throws, the previous time is reused, which makes the span zero and so
            // marks the sample lost.
            var at = Read("clock", _clock, _previousAt ?? TimeSpan.Zero);
            var layout = _layout ?? (_layout = ReadLayout());

            // A gap of more than three intervals means the sampler was starved (a machine put to sleep, or one
            // too busy to take a reading), so that span is not counted.
            var span = _previousAt is { } from ? at - from : TimeSpan.Zero;
            // Example: with a one-second interval, spans of 0.5 s and 3 s count, while 3.5 s,
            // zero, or a clock running backwards does not. A lost sample reports an Interval of
            // zero and no processor figures.
            var lost = start || _previousAt is null || span <= TimeSpan.Zero || span > 3 * _options.Interval;
            if (start)
            {
                _peakPrivateBytes = null;
            }

            var interval = lost ? TimeSpan.Zero : span;

            // Processor times are read only under machine sampling; the processes are read either way.
            var times = _options.MachineSampling
                ? Read("processor times", _counters.ReadProcessorTimes, ProcessorTimesReading.None) ?? ProcessorTimesReading.None
                : ProcessorTimesReading.None;
            var source = SourceOf(layout, times, lost ? null : _previousTimes);

            var busy = (IReadOnlyList<double>)Array.Empty<double>();
            var averageBusy = (double?)null;
            if (!lost)
            {
                // Per-processor figures are used only when BusyPerProcessor returns a list. The
                // average is then the mean of that same list, so AverageBusy and Busy always
                // agree.
                if (source == ProcessorSource.PerProcessor &&
                    CpuMath.BusyPerProcessor(_previousTimes.PerProcessor, times.PerProcessor) is { } byProcessor)
                {
                    busy = byProcessor;
                    averageBusy = CpuMath.Mean(byProcessor);
                }
                else if (source == ProcessorSource.Aggregate && CpuMath.TotalOf(_previousTimes) is { } before &&
                         CpuMath.TotalOf(times) is { } after)
                {
                    // Only one machine-wide figure is known here, so Busy stays empty while
                    // AverageBusy is set.
                    averageBusy = ProcessorTimes.BusyBetween(before, after);
                }
            }

            var process = Read("the window's process", _counters.ReadOwnProcess, default(ProcessCounters));
            // A null list from the context is treated the same as an empty one.
            var workers = Read("the workers", _context.SampleWorkers, Array.Empty<WorkerResources>()) ?? Array.Empty<WorkerResources>();

            // Observed in every sample either way, so that the peak, a restart's total and the next difference
            // are all right whatever was sampled in between.
            var moved = _processes.Observe(Readings(process, workers), lost);

            // The peak rises only on samples where private bytes were read; a sample without them
            // keeps the earlier peak.
            if (moved.PrivateBytes is { } privateBytes)
            {
                _peakPrivateBytes = Math.Max(_peakPrivateBytes ?? 0, privateBytes);
            }

            CpuShare? share = null;
            // Share needs both the machine's average and the processes' processor time; if either
            // is missing, the sample's Share is null.
            if (averageBusy is { } busyMachine && moved.CpuTime is { } cpu)
            {
                // OfMachine relates the processes' processor time over the interval to the number
                // of logical processors, and From pairs that with the machine's average.
                share = CpuShare.From(busyMachine, CpuShare.OfMachine(cpu, interval, layout.LogicalProcessors));
            }

            var memory = _options.MachineSampling
                ? Read("memory", _counters.ReadMemory, default(MemoryStatus))
                : default;
            // When ReadFreeSpace is null, free space is the Unknown value and no probe is made.
            var space = _context.ReadFreeSpace; // Probes the drive; guarded like the native calls above.
            var freeSpace = space is { } freeOf ? Read("free space", freeOf, DiskSample.Unknown.FreeSpace) : DiskSample.Unknown.FreeSpace;
            // The bytes written since the last sample are turned into a rate over Interval, which
            // is zero on a lost sample.
            var writeRate = moved.WriteBytes is { } written ? CpuMath.PerSecond(written, interval) : null;

            // Stored after every sample, lost or not, so the next sample measures from this point.
            _previousTimes = times;
            _previousAt = at;

            var sample = new MonitorSample
            {
                Sequence = ++_sequence,
                At = at,
                Interval = interval,
                Source = source,
                Layout = layout,
                Busy = busy,
                AverageBusy = averageBusy,
                Share = share,
                Memory = new MemorySample(moved.PrivateBytes, _peakPrivateBytes, memory),
                Disk = new DiskSample(freeSpace, writeRate),
                Workers = workers,
                MachineSampling = _options.MachineSampling,
            };
            // Logs only when the source differs from the one last logged.
            LogSource(sample);
            return sample;
        }

        private ProcessorLayout ReadLayout()
        {
            var layout = _options.MachineSampling ? Read("layout", _counters.ReadLayout, default(ProcessorLayout)) : null;
            // A failed read, machine sampling switched off, or a layout reporting no processors
            // all fall back to a plain layout of Environment.ProcessorCount.
            return layout is { LogicalProcessors: > 0 } ? layout : ProcessorLayout.Plain(Environment.ProcessorCount);
        }

        /// <summary>This process and then the workers that were reported.</summary>
        private IEnumerable<ProcessReading> Readings(ProcessCounters own, IReadOnlyList<WorkerResources> workers)
        {
            // This process comes first; null entries in the worker list are skipped.
            yield return new ProcessReading(_ownProcessId, own.CpuTime, own.PrivateBytes, own.WriteBytes);

            foreach (var worker in workers)
            {
                if (worker is not null)
                {
                    yield return new ProcessReading(worker.ProcessId, worker.CpuTime, worker.PrivateBytes, worker.WriteBytes);
                }
            }
        }

        private void LogSource(MonitorSample sample)
        {
            // A measuring sample names no source yet; the one after it is logged.
            if (sample.Source == _loggedSource || sample.Source == ProcessorSource.Measuring)
            {
                return;
            }

            var first = _loggedSource is null;
            _loggedSource = sample.Source;
            var layout = sample.Layout;
            // Aggregate on more than 128 processors is described separately from Aggregate caused
            // by missing per-processor figures.
            var description = sample.Source switch
            {
                ProcessorSource.PerProcessor => "per-processor figures",
                ProcessorSource.Aggregate => layout.LogicalProcessors > ExportMonitorOptions.MaxProcessorsShown
                    ? "the average (over 128 processors)"
                    : "the average only (per-processor figures unavailable)",
                _ => _options.MachineSampling ? "no processor figures (unavailable)" : "no processor figures (SELSAREL_EXPORT_MONITOR=off)",
            };

            if (first)
            {
                AppLog.Info($"Export monitor: {Describe(layout)}; {description}.");
            }
            else
            {
                AppLog.Warn($"Export monitor: now showing {description}.");
            }
        }

        /// <summary>
        /// Builds a one-line summary such as "24 logical processors, 16 cores (8 P, 8 E), SMT".
        /// Numbers are formatted in the invariant culture so that logs read the same in every
        /// locale.
        /// </summary>
        internal static string Describe(ProcessorLayout layout)
        {
            var text = new StringBuilder();
            text.Append(layout.LogicalProcessors.ToString(CultureInfo.InvariantCulture)).Append(" logical processors, ");
            text.Append(layout.CoresKnown ? layout.Cores.ToString(CultureInfo.InvariantCulture) + " cores" : "cores unknown");
            if (layout.IsHybrid)
            {
                text.Append(" (").Append(layout.PerformanceCores.ToString(CultureInfo.InvariantCulture)).Append(" P, ")
                    .Append(layout.EfficiencyCores.ToString(CultureInfo.InvariantCulture)).Append(" E)");
            }

            if (layout.HasSmt)
            {
                text.Append(", SMT");
            }

            if (layout.Groups > 1)
            {
                text.Append(", ").Append(layout.Groups.ToString(CultureInfo.InvariantCulture)).Append(" processor groups");
            }

            if (layout.IsCapped)
            {
                text.Append(", SelsaRel may use ").Append(layout.ProcessorsAvailable.ToString(CultureInfo.InvariantCulture));
            }

            if (layout.CpuName is { } name)
            {
                text.Append(", ").Append(name);
            }

            return text.ToString();
        }

        /// <summary>Every reading is guarded for the same two reasons: the whole monitor must never fail an export,
        /// and a reading that never works must be logged once rather than once a second.</summary>
        private T Read<T>(string what, Func<T> read, T fallback)
        {
            try
            {
                return read();
            }
            catch (Exception ex)
            {
                // Add returns false for a name already logged, so repeated failures return the
                // fallback silently.
                if (_loggedFailures.Add(what))
                {
                    AppLog.Warn($"Export monitor: reading {what} failed; it shows as unknown", ex);
                }

                return fallback;
            }
        }
    }
}
