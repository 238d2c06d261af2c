/*
 * Splits the machine's processor capacity into this app's share, every other program's share and
 * idle, which always sum to one. From builds that split from two busy fractions. OfMachine turns a
 * raw time over a window into such a fraction by dividing by the window times the processor count.
 * Both pass their values through Clamp01, so NaN and out-of-range values land between zero and
 * one.
 */
namespace SelsaRel.App.Services.Monitoring;

using System;

/// <summary>How the machine's processor is divided, between this app's working processes and every other program.</summary>
/// <remarks>
/// Every share is of the whole machine rather than of one processor, so a process that fills one processor of a
/// many-processor machine is shown as a fraction of the machine's capacity.
/// </remarks>
/// <param name="Selsarel">The share this app's working processes, workers and their children, spent busy.</param>
/// <param name="OtherPrograms">The share every other program spent busy.</param>
/// <param name="Idle">The share the processor spent idle.</param>
public sealed record CpuShare(double Selsarel, double OtherPrograms, double Idle)
{
    /// <summary>Gets the machine's busyness, what this app and every other program spent it on together.</summary>
    public double Busy => this.Selsarel + this.OtherPrograms;

    /// <summary>Works the shares out from the machine's busyness and the share of it that is this app's.</summary>
    /// <remarks>
    /// The machine's counters and the processes' counters are read separately, so they can disagree. This app's share
    /// is held to what the machine's busyness allows however that divergence lands, so the other programs' share is
    /// never negative.
    /// </remarks>
    /// <param name="machineBusy">The machine's overall busyness, a share of its whole capacity.</param>
    /// <param name="selsarelBusy">The share of that capacity this app's working processes spent busy.</param>
    /// <returns>How the machine's processor is divided.</returns>
    public static CpuShare From(double machineBusy, double selsarelBusy)
    {
        var busy = Clamp01(machineBusy);
        // Capping at busy keeps busy - selsarel non-negative. For example, machine 0.6 with app
        // 0.8 gives app 0.6, others 0 and idle 0.4.
        var selsarel = Math.Min(Clamp01(selsarelBusy), busy);
        return new CpuShare(selsarel, busy - selsarel, 1 - busy);
    }

    /// <summary>Works out the share of the machine a stopwatch's time is, where the window and the core count are known.</summary>
    /// <param name="cpuTime">The time a stopwatch has charged to a process or the machine.</param>
    /// <param name="interval">The window being divided.</param>
    /// <param name="logicalProcessors">The number of processors the machine has.</param>
    /// <returns>The share of the machine's capacity that time is, between zero and one.</returns>
    public static double OfMachine(TimeSpan cpuTime, TimeSpan interval, int logicalProcessors)
    {
        // A zero window or processor count would divide by zero, and zero or negative time counts
        // as no share.
        if (interval <= TimeSpan.Zero || logicalProcessors <= 0 || cpuTime <= TimeSpan.Zero)
        {
            return 0;
        }

        // Example: 2 seconds of time over a 1 second window on 4 processors gives 2 / 4 = 0.5, and
        // time beyond the capacity is held to 1.
        return Clamp01(cpuTime.Ticks / ((double)interval.Ticks * logicalProcessors));
    }

    /// <summary>Holds a share to the span the shares are of.</summary>
    private static double Clamp01(double value) =>
        double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
}
