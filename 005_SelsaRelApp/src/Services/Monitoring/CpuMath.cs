/*
 * Pure arithmetic for the monitor: per-core busy shares from two readings, their mean, a combined
 * total from one reading, byte rates per second, and whole percentages. Each returns null where
 * the inputs leave nothing to compute.
 */
namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// The monitor's arithmetic, kept apart from the platform reads so that it
/// can run and be checked on its own.
/// </summary>
public static class CpuMath
{
    /// <summary>
    /// Share of one core's time that was work between two readings, per
    /// processor in the order given.
    /// </summary>
    /// <remarks>
    /// Null when the two cannot be compared: either reading is missing, they
    /// differ in how many processors they hold, or they hold none.
    /// </remarks>
    public static double[]? BusyPerProcessor(
        IReadOnlyList<ProcessorTimes>? earlier,
        IReadOnlyList<ProcessorTimes>? later)
    {
        if (earlier is null || later is null || earlier.Count != later.Count || later.Count == 0)
        {
            return null;
        }

        var busy = new double[later.Count];
        for (var index = 0; index < busy.Length; index++)
        {
            // Processors are paired by position, so both lists must hold the processors in the
            // same order.
            busy[index] = ProcessorTimes.BusyBetween(earlier[index], later[index]);
        }

        return busy;
    }

    /// <summary>
    /// Mean of a set of shares, clamped to 0–1.
    /// </summary>
    /// <remarks>
    /// Null when there is nothing to average.
    /// </remarks>
    public static double? Mean(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (values.Count == 0)
        {
            return null;
        }

        var sum = 0.0;
        for (var index = 0; index < values.Count; index++)
        {
            sum += values[index];
        }

        // Clamping keeps the mean inside 0–1 even if some share from BusyBetween falls outside it.
        return Math.Clamp(sum / values.Count, 0, 1);
    }

    /// <summary>
    /// Every counter summed into one reading.
    /// </summary>
    public static ProcessorTimes? Sum(IReadOnlyList<ProcessorTimes>? times)
    {
        if (times is null || times.Count == 0)
        {
            return null;
        }

        long idle = 0, kernel = 0, user = 0;
        for (var index = 0; index < times.Count; index++)
        {
            idle += times[index].Idle.Ticks;
            kernel += times[index].Kernel.Ticks;
            user += times[index].User.Ticks;
        }

        return new ProcessorTimes(TimeSpan.FromTicks(idle), TimeSpan.FromTicks(kernel), TimeSpan.FromTicks(user));
    }

    /// <summary>
    /// The reading's own combined counter where it has one, otherwise the
    /// processors added together.
    /// </summary>
    public static ProcessorTimes? TotalOf(ProcessorTimesReading? reading) =>
        reading?.Total ?? Sum(reading?.PerProcessor);

    /// <summary>
    /// Bytes a counter grew by over an interval, per second.
    /// </summary>
    /// <remarks>
    /// Null when the interval is not positive; negative byte counts are
    /// treated as zero.
    /// </remarks>
    public static double? PerSecond(long bytes, TimeSpan interval) =>
        interval <= TimeSpan.Zero ? null : Math.Max(0, bytes) / interval.TotalSeconds;

    /// <summary>
    /// A share as a whole percentage, rounded away from zero.
    /// </summary>
    public static int Percent(double share) =>
        double.IsNaN(share) ? 0 : (int)Math.Round(Math.Clamp(share, 0, 1) * 100, MidpointRounding.AwayFromZero);
}
