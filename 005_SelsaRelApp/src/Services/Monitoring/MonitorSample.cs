/*
 * Holds one immutable sample that MonitorSampler builds once per tick and that ProcessorHistory
 * and the panels read. A figure that could not be read keeps its default: an empty list, null, or
 * the Unknown memory and disk values. A reader should therefore test for absence rather than for
 * zero. BusiestProcessor is computed from Busy each time it is read, so it always agrees with the
 * per-processor list, and it is null whenever Busy is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelsaRel.Workers;

namespace SelsaRel.App.Services.Monitoring
{
    /// <summary>
    /// One observation of the machine and of the SelsaRel processes it is running.
    ///
    /// Immutable: an export runs for a while, so a panel reading this while the next sample arrives
    /// must not see it change underneath it. The collection properties are never null.
    ///
    /// There are four figures of processor usage, and they answer different questions:
    ///      * <see cref="Share"/>: "how much of this computer did the export take?"
    ///      * <see cref="AverageBusy"/> is the machine averaged over its processors: "how busy was the machine?"
    ///      * <see cref="Busy"/> is each processor on its own: "where did that work go?"
    ///      * <see cref="BusiestProcessor"/> is the busiest one: "is any single processor near its ceiling?"
    ///
    /// A figure that could not be read is left empty or null rather than replaced with a guess;
    /// <see cref="Source"/> says which processor figures were read.
    /// </summary>
    public sealed record MonitorSample
    {
        /// <summary>Increases by one on every sample, from 1.</summary>
        public long Sequence { get; init; }

        /// <summary>Since the run began.</summary>
        public TimeSpan At { get; init; }

        /// <summary>The span this sample covers; zero for the first sample of a run and after a gap.</summary>
        public TimeSpan Interval { get; init; }

        /// <summary>Where <see cref="Busy"/> and <see cref="AverageBusy"/> came from.</summary>
        public ProcessorSource Source { get; init; } = ProcessorSource.Off;

        /// <summary>The machine those figures are about.</summary>
        public required ProcessorLayout Layout { get; init; }

        /// <summary>
        /// 0.0-1.0 busy per logical processor, never null; empty where no per-processor figures were read.
        /// </summary>
        public IReadOnlyList<double> Busy { get; init; } = Array.Empty<double>();

        /// <summary>0.0-1.0 averaged over the processors, or <see langword="null"/> where it is not known.</summary>
        public double? AverageBusy { get; init; }

        /// <summary>The share of the machine the SelsaRel processes took, or <see langword="null"/> where
        /// <see cref="AverageBusy"/> or the processes' processor time is not known.</summary>
        public CpuShare? Share { get; init; }

        /// <summary>
        /// Built by the sampler from the processes' private bytes, the highest of those seen so far
        /// in the run, and the machine's memory status. Without machine sampling, the memory status
        /// is the default value while the process figures are still filled in; MemorySample.Unknown
        /// remains only where no sample set this property.
        /// </summary>
        public MemorySample Memory { get; init; } = MemorySample.Unknown;

        /// <summary>
        /// Holds the free space from the context's probe and the processes' write rate per second
        /// over Interval. Either part can be unknown on its own: a lost sample has a zero interval,
        /// and a context without a probe gives no free space.
        /// </summary>
        public DiskSample Disk { get; init; } = DiskSample.Unknown;

        /// <summary>The workers' resources; never null.</summary>
        public IReadOnlyList<WorkerResources> Workers { get; init; } = Array.Empty<WorkerResources>();

        /// <summary>
        /// <see langword="true"/> unless machine sampling is switched off, the default. Without it only the
        /// SelsaRel processes are read, and the machine's processor and memory figures are left empty.
        /// </summary>
        public bool MachineSampling { get; init; } = true;

        /// <summary>The busiest logical processor this sample took in, or <see langword="null"/>.</summary>
        public double? BusiestProcessor => Busy.Count == 0 ? null : Busy.Max();
    }
}
