/*
 * Lists the outcomes of one watchdog check: do nothing yet, rearm, start or end a test, or kill a
 * worker for timeout, stall or spinning.
 */
namespace SelsaRel.Workers.Pool;

/// <summary>
/// The action the watchdog decides on for a busy slot.
/// </summary>
internal enum WatchdogStep
{
    NotDue,
    Rearm,
    StartTest,
    EndTest,
    KillTimedOut,
    KillStalled,
    KillSpinning,
}
