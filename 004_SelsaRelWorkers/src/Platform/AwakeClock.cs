/*
 * The watchdog's clock: time the machine was awake, which never goes backwards and doesn't advance
 * while the machine sleeps, so a job isn't timed out for a night in standby. Windows reads the
 * unbiased interrupt time; elsewhere the monotonic Stopwatch clock already stops during suspend.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SelsaRel.Workers.Platform;

/// <summary>Monotonic time the machine has been awake.</summary>
internal sealed partial class AwakeClock : IWatchdogClock
{
    public static readonly AwakeClock Instance = new();

    private AwakeClock()
    {
    }

    public TimeSpan Now => OperatingSystem.IsWindows() ? UnbiasedNow() : Stopwatch.GetElapsedTime(0);

    [SupportedOSPlatform("windows")]
    private static TimeSpan UnbiasedNow()
        => QueryUnbiasedInterruptTime(out var time) ? TimeSpan.FromTicks((long)time) : Stopwatch.GetElapsedTime(0);

    /// <summary>The interrupt time without sleep and hibernation, in 100 ns units.</summary>
    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);
}
