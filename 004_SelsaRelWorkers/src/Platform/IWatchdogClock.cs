/*
 * Gives the watchdog an elapsed-time reading as a TimeSpan for measuring intervals between
 * samples.
 */
namespace SelsaRel.Workers.Platform;

/// <summary>
/// The watchdog's time source: elapsed time rather than wall time,
/// which jumps for clock corrections and daylight-saving shifts.
/// </summary>
internal interface IWatchdogClock
{
    /// <summary>
    /// Callers compare two readings by subtracting them rather than treating either one as a
    /// calendar time.
    /// </summary>
    TimeSpan Now { get; }
}
