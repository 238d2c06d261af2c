/*
 * The watchdog's three durations, derived from a job timeout: how long a job may go unwatched, how
 * long a background job that seems stalled is tested at a higher priority, and how much CPU time a
 * job may burn without finishing.
 */
namespace SelsaRel.Workers.Pool;

/// <summary>How the watchdog judges jobs that run under one job timeout.</summary>
/// <param name="Window">How long an export job may run, and how long a background job runs between checks.</param>
/// <param name="TestDuration">How long a background job that made no progress is tested at a higher priority.</param>
/// <param name="SpinCpu">How much CPU time a background job may use without finishing.</param>
internal sealed record WatchdogSettings(TimeSpan Window, TimeSpan TestDuration, TimeSpan SpinCpu)
{
    /// <summary>The longest test, however long the job timeout.</summary>
    private static readonly TimeSpan MaxTestDuration = TimeSpan.FromSeconds(30);

    /// <summary>A timeout of 5 min gives a 5 min window, a 30 s test and 5 min of CPU time.</summary>
    public static WatchdogSettings For(TimeSpan jobTimeout)
        => new(jobTimeout, jobTimeout < MaxTestDuration ? jobTimeout : MaxTestDuration, jobTimeout);
}
