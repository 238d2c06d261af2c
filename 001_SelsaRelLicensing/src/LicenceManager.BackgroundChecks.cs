/*
 * Starts the background schedule: a one-shot timer for the startup check and a repeating hourly
 * timer. Both are created under the lock, so each manager sets up the schedule only once.
 */
namespace SelsaRel.Licensing;

public sealed partial class LicenceManager
{
    /// <summary>The most recently started background check, completed when none has run.</summary>
    internal Task LastBackgroundCheck => Volatile.Read(ref _lastBackgroundCheck);

    /// <summary>
    /// Starts the checks this manager does on its own, once: a check about ten seconds after
    /// startup, and then an hourly one that recomputes the status (so a trial that runs out
    /// during a long session reaches <see cref="StatusChanged" />) and re-checks online when
    /// due, roughly once a day. Check timing comes from the store's last attempt and last
    /// successful check.
    /// </summary>
    public void StartBackgroundChecks()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A non-null hourly timer means the schedule already exists, so repeated calls return
            // without adding timers.
            if (_hourlyTimer is not null)
            {
                return;
            }

            // The infinite period makes this timer fire only once.
            _startupTimer = _timers.CreateTimer(_ => StartBackgroundCheck(true), null, StartupCheckDelay, Timeout.InfiniteTimeSpan);
            _hourlyTimer = _timers.CreateTimer(_ => StartBackgroundCheck(false), null, EvaluateInterval, EvaluateInterval);
        }
    }
}
