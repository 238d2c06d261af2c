/*
 * Holds one immutable snapshot of an export's time-remaining estimate for display: the headline
 * text, the best remaining time with its low and high bounds, rate, step counts, stall time, the
 * foreground job and its slot, and cross-job contention figures. All properties are init-only, so
 * a changed reading means a new instance or a record `with` copy, and the record compares by
 * value. Properties that aren't set stay null or zero, except that `Text` defaults to an empty
 * string and `RateUnit` to "pp/s". `NotStarted` is a single shared instance built once, with only
 * `State` and `Text` set.
 */
using SelsaRel.Core.Export;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>One snapshot of an export ETA, ready for the UI. Immutable; a fresh instance is
/// handed to the UI on every progress tick.</summary>
public sealed record EtaReading
{
    /// <summary>The incremental step-based estimate can't be computed (resume, no prior rate
    /// to blend with, or a non-ETA format). <see cref="Text"/> then carries the elapsed-time
    /// fallback ("~1h 23m elapsed") instead of a remaining-time figure; the UI should label it
    /// as elapsed rather than imply a countdown is coming.</summary>
    public EtaState State { get; init; }

    /// <summary>Which export step this overall estimate is driven by (the farthest along). Null
    /// when there is nothing to estimate (fallback state).</summary>
    public ExportStep? Step { get; init; }

    /// <summary>The headline ETA, e.g. "~45s remaining" or "about 2m remaining". Never empty.</summary>
    public string Text { get; init; } = "";

    /// <summary>Best, single estimate of the time remaining; null until there's enough data.</summary>
    public TimeSpan? Remaining { get; init; }

    /// <summary>The uncertainty band's bounds around <see cref="Remaining"/>, shown in the ETA
    /// popup on hover. Both null when there's no numeric estimate to bound.</summary>
    public TimeSpan? RemainingLow { get; init; }
    /// <summary>
    /// This is the upper bound of the same band and shares the summary above. Readers would expect
    /// RemainingLow ≤ Remaining ≤ RemainingHigh, but the record itself never checks that order or
    /// that the two bounds are set together.
    /// </summary>
    public TimeSpan? RemainingHigh { get; init; }

    /// <summary>True when <see cref="Remaining"/> is a lower bound (the step is stalled, work is
    /// actively in flight, and no rate is being observed) rather than an actually estimated ETA.
    /// <see cref="PartialNote"/> then carries the reason the whole format hasn't been priced.</summary>
    public bool IsPartial { get; init; }

    /// <summary>Why the ETA is partial, e.g. "OCR hasn't finished yet". Only meaningful when
    /// <see cref="IsPartial"/> is set.</summary>
    public string? PartialNote { get; init; }

    /// <summary>The blended processing rate just behind the estimate (pp/s), for a calmer
    /// hover popup; null while unknown, and in the fallback state.</summary>
    public double? ItemsPerSecond { get; init; }

    /// <summary>The unit ItemsPerSecond is expressed in, e.g. "pp/s", "docs/s", "files/s".
    /// Only meaningful alongside ItemsPerSecond itself.</summary>
    public string RateUnit { get; init; } = "pp/s";

    /// <summary>The overall step's current and total counts (e.g. 9 of 76), for the hover
    /// popup's "current step progress" line. Zero when there's nothing to show.</summary>
    public int StepDone { get; init; }
    /// <summary>
    /// This pairs with StepDone, and both default to zero. Any ratio built from them must treat a
    /// StepTotal of zero as "nothing to show" instead of dividing. For example, 9 of 76 gives about
    /// 12%.
    /// </summary>
    public int StepTotal { get; init; }

    /// <summary>How long the most-advanced step has gone with no new work and no completion. The UI
    /// flags the ETA as an estimate (not a promise) once this gets long.</summary>
    public TimeSpan? NoProgressFor { get; init; }

    /// <summary>The running job this reading was computed for — which job's files and
    /// <c>Settings.json</c> the overlay's Configure / Recent files panels should describe right
    /// now, which under concurrency is whichever job is in the foreground rather than "the" single
    /// active job. Null when nothing is running (the fallback, idle state).</summary>
    public WorkerJobInfo? Job { get; init; }

    /// <summary>Which of the allocated execution slots (0-based, in <see cref="Job"/>'s ascending
    /// <c>ExecutionSlots</c> order) this foreground reading's job occupies — drives the colored
    /// slot-square markers in the hover popup. Null when <see cref="Job"/> is null.</summary>
    public int? JobSlot { get; init; }

    /// <summary>Where Level 3 (cross-job) contention waits were actually observed — "OCR" or
    /// "Embed" — when the overlay glow is tinted by one. Null when only another job's contention
    /// drove an estimate here, this job's own steps drove it, or nothing is contended at all.</summary>
    public string? Basis { get; init; }

    /// <summary>How many observed baseline-vs-current comparisons drove a cross-job gap here
    /// (the more of these pairs accumulate, the more trustworthy the learned average is), and
    /// their combined idle time. Both zero when this estimate isn't cross-job-estimated.</summary>
    public int Gaps { get; init; }
    /// <summary>
    /// This is the idle time summed over all `Gaps` comparisons, and it defaults to TimeSpan.Zero.
    /// An average gap is GapTime divided by Gaps, so 3 gaps totalling 12s average 4s each, and a
    /// Gaps of zero must be guarded before dividing.
    /// </summary>
    public TimeSpan GapTime { get; init; }

    /// <summary>The fallback state's payload — a short placeholder shown the instant something runs.</summary>
    public static EtaReading NotStarted { get; } = new() { State = EtaState.NotStarted, Text = "Starting…" };
}
