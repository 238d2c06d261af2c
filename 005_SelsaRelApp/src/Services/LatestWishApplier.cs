/*
 * Applies the latest of a run of rapid value changes through a caller-supplied action. A version
 * counter records every wish. Request records a wish and schedules a background loop only if none
 * is running. Set applies on the caller's thread. Both keep applying until no newer wish arrived
 * during the last application. _apply always runs outside the lock.
 */
using System;
using System.Threading;

namespace SelsaRel.App.Services;

/// <summary>Applies the latest wished value with at most one background application running at a time:
/// Request records the wish and starts the applier only if one isn't already looping, and the loop keeps
/// applying until the wish stops changing — so a fast click run for max-width 8 → 4 → 8 ends up wherever
/// the last click says.</summary>
public sealed class LatestWishApplier<T>
{
    private readonly object _gate = new();
    private readonly Action<T> _apply;
    private readonly Action<Action> _schedule;
    private T _wanted;
    /// <summary>
    /// Every Request or Set increments the version, even with an unchanged value, so a repeated
    /// wish still causes one more application.
    /// </summary>
    private long _version;
    private bool _looping;

    /// <summary>Whether a background loop is running.</summary>
    public bool IsApplying
    {
        get { lock (_gate) return _looping; }
    }

    /// <summary>schedule runs the loop body; by default it is queued to the thread pool.</summary>
    public LatestWishApplier(T initial, Action<T> apply, Action<Action>? schedule = null)
    {
        _wanted = initial;
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        // The default scheduler queues the loop to the thread pool's global queue, not the current
        // thread's local queue.
        _schedule = schedule ?? (work => ThreadPool.QueueUserWorkItem(w => w(), work, preferLocal: false));
    }

    /// <summary>The current wish.</summary>
    public T Wanted { get { lock (_gate) return _wanted; } }

    /// <summary>Applies on the calling thread, repeating while the wish keeps changing — for wishes that
    /// must land before the next thing reads them. Leaves a running background loop's flag alone.</summary>
    public void Set(T value)
    {
        long version;
        lock (_gate)
        {
            _wanted = value;
            // A background loop running now sees the new version once its current application
            // ends, and then applies the latest wish again.
            version = ++_version;
        }
        ApplyUntilCurrent(value, version);
    }

    /// <summary>Just records the wish, starting the background loop if it isn't running.</summary>
    public void Request(T value)
    {
        lock (_gate)
        {
            _wanted = value;
            _version++;
            // A loop is already running and will pick up the version just incremented, so a second
            // loop is never started.
            if (_looping)
                return;
            _looping = true;
        }
        // _schedule is called after the lock is released, so even a scheduler that runs work
        // inline calls _apply without holding _gate.
        _schedule(RunLoop);
    }

    private void RunLoop()
    {
        var completedNormally = false;
        try
        {
            T value;
            long version;
            lock (_gate)
            {
                value = _wanted;
                version = _version;
            }
            // The loop begins with a snapshot of the current wish. Applications that are already
            // out of date are still carried out; only the final comparison decides when to stop.
            ApplyUntilCurrent(value, version, endsLoop: true);
            completedNormally = true;
        }
        finally
        {
            // On a normal finish ApplyUntilCurrent has already cleared _looping under the lock.
            // This path covers only an exception thrown from _apply.
            if (!completedNormally)
                lock (_gate)
                    _looping = false; // an exception out of _apply must not strand the loop running forever.
        }
    }

    private void ApplyUntilCurrent(T value, long version, bool endsLoop = false)
    {
        while (true)
        {
            _apply(value);
            lock (_gate)
            {
                // Trace: the loop applies 8 at version 3. During that application Request(4) and
                // Request(8) raise the version to 5. Since 5 is not 3, the loop takes 8 at version
                // 5 and applies it again. 5 then equals 5, so the loop stops.
                if (_version == version)
                {
                    // Cleared under the same lock as the check, so a wish arriving now starts a new loop.
                    // Set() (endsLoop: false) isn't a loop at all, so it leaves the flag be.
                    if (endsLoop)
                        _looping = false;
                    return;
                }
                value = _wanted;
                version = _version;
            }
        }
    }
}
