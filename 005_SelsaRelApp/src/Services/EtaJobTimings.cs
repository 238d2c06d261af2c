/*
 * Turns recent per-kind job durations into mean and median estimates for ETA planning. From
 * queries the supplied lookup for each job kind and prefers timings recorded in the same
 * background or foreground mode as now. Each estimate stays null when fewer than MinJobs samples
 * are available, so callers must handle missing values.
 */
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>Immutable bounded-history estimates, available only from three jobs on.</summary>
public sealed record EtaJobTimings
{
    /// <summary>Gets the fixed small-sample threshold.</summary>
    public const int MinJobs = 3;

    /// <summary>
    /// Shared instance with every estimate null.
    /// </summary>
    public static EtaJobTimings Empty { get; } = new();

    public TimeSpan? WriteDocumentMedian { get; init; }

    public TimeSpan? TextLayerMean { get; init; }

    public TimeSpan? TextLayerMedian { get; init; }

    public TimeSpan? OcrMean { get; init; }

    public TimeSpan? OcrMedian { get; init; }

    /// <summary>Builds estimates from recent job timings, preferring those run in the same mode.</summary>
    /// <param name="background">The application's current background/foreground mode.</param>
    public static EtaJobTimings From(Func<WorkerJobKind, JobTimings?> get, bool background)
    {
        ArgumentNullException.ThrowIfNull(get);
        IReadOnlyList<JobTiming> For(WorkerJobKind kind)
        {
            // A null lookup result is treated as having no samples.
            var all = get(kind)?.Recent ?? [];
            var comparable = all.Where(t => t.RanInBackground == background).ToList();
            // Same-mode samples are used only when there are at least three. Otherwise the whole
            // mixed-mode history is used, which may itself be too short.
            return comparable.Count >= MinJobs ? comparable : all;
        }
        var write = For(WorkerJobKind.WriteDocument);
        var text = For(WorkerJobKind.ExtractText);
        // When text-layer history is too short, text-layer check timings supply the text-layer mean
        // and median.
        if (text.Count < MinJobs)
            text = For(WorkerJobKind.CountTextLayerChars);
        var ocr = For(WorkerJobKind.Ocr);
        return new EtaJobTimings
        {
            WriteDocumentMedian = Median(write),
            TextLayerMean = Mean(text),
            TextLayerMedian = Median(text),
            OcrMean = Mean(ocr),
            OcrMedian = Median(ocr)
        };
    }

    private static TimeSpan? Mean(IReadOnlyList<JobTiming> timings) => timings.Count < MinJobs
        ? null
        : TimeSpan.FromTicks((long)timings.Average(t => (double)t.Elapsed.Ticks));

    private static TimeSpan? Median(IReadOnlyList<JobTiming> timings)
    {
        if (timings.Count < MinJobs)
            return null;
        var sorted = timings.Select(t => t.Elapsed.Ticks).Order().ToArray();
        var middle = sorted.Length / 2;
        return TimeSpan.FromTicks(sorted.Length % 2 == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) / 2);
    }
}
