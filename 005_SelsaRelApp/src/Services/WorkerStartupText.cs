/*
 * Turns worker pool counts into the startup progress line. Count normalises the raw figures into
 * ready, starting and total, and Describe words them. Describe gives a generic line before any
 * stats exist, and null once nothing is starting.
 */
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>
/// The progress line shown while the worker pool starts.
/// </summary>
public static class WorkerStartupText
{
    /// <summary>
    /// How many workers are ready, how many are still starting, and the total
    /// the two are measured against.
    /// </summary>
    public static (int Ready, int Starting, int Total) Count(WorkerPoolStats stats, int workerCount)
    {
        ArgumentNullException.ThrowIfNull(stats);

        // Negative counts are treated as zero, and the total is never below
        // what has been counted.
        int starting = Math.Max(0, stats.Starting);
        int ready = Math.Max(0, stats.Workers - starting);
        // A workerCount of zero or less still yields a total of at least 1. Example: Workers 3,
        // Starting 5 and workerCount 4 give ready 0, starting 5 and total 5.
        int total = Math.Max(Math.Max(1, workerCount), ready + starting);

        return (Math.Min(ready, total), starting, total);
    }

    /// <summary>
    /// The text shown while the pool builds, or null once no worker is still
    /// starting.
    /// </summary>
    public static string? Describe(WorkerPoolStats? stats, int workerCount, IFormatProvider? provider = null)
    {
        if (stats is null)
        {
            return "Starting workers…";
        }

        var (ready, starting, total) = Count(stats, workerCount);
        if (starting == 0)
        {
            return null;
        }

        provider ??= System.Globalization.CultureInfo.CurrentCulture;

        return $"Starting workers ({ready.ToString("N0", provider)} of {total.ToString("N0", provider)} ready)…";
    }
}
