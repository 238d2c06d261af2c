/*
 * Keeps one snapshot of cumulative processor counters and turns two snapshots into a busy share.
 * Kernel time already includes idle, so kernel plus user spans the whole elapsed window, and idle
 * is the part of that window that was not busy.
 */
namespace SelsaRel.App.Services.Monitoring;

using System;

/// <summary>A snapshot of processor time counters, idle, kernel (which includes idle), and user.</summary>
/// <param name="Idle">Time the processor spent idle.</param>
/// <param name="Kernel">Time the processor spent in kernel mode, including idle.</param>
/// <param name="User">Time the processor spent running user code.</param>
public readonly record struct ProcessorTimes(TimeSpan Idle, TimeSpan Kernel, TimeSpan User)
{
    /// <summary>Gets every processor time charged to the processor, <see cref="Kernel" /> plus <see cref="User" />.</summary>
    public TimeSpan Total => this.Kernel + this.User;

    /// <summary>The share of a window the processor spent with useful work on it, between zero and one.</summary>
    /// <remarks>
    /// The share spent idle is whatever is left of the window. Where the window is empty or the idle counter ran
    /// backwards, the share is zero.
    /// </remarks>
    /// <param name="earlier">The counters read at the start of the window.</param>
    /// <param name="later">The counters read at the end of the window.</param>
    /// <returns>The share of the window the processor spent with useful work on it.</returns>
    public static double BusyBetween(ProcessorTimes earlier, ProcessorTimes later)
    {
        // Example: totals of 1000 then 1400 ticks give a window of 400, and an idle gain of 100
        // then yields 1 - 100/400 = 0.75 busy.
        var window = later.Total.Ticks - earlier.Total.Ticks;
        var idle = later.Idle.Ticks - earlier.Idle.Ticks;
        if (window <= 0 || idle < 0)
        {
            return 0;
        }

        // The clamp turns an idle gain larger than the window into zero busy.
        return Math.Clamp(1 - ((double)idle / window), 0, 1);
    }
}
