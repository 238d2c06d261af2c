/*
 * Holds work back while a view is being flung through, and lets it go once the view rests. Items
 * wait in the queue until the quiet timer fires without having been restarted; then the waiting
 * items start, the one with the smallest distance first, with at most a set number in flight.
 * Every finished item lets the next one start while the view is still at rest. A move
 * (BreakQuiet) ends the rest and restarts the timer, so nothing new starts until the next pause.
 */
namespace SelsaRel.App.Services;

/// <summary>A timer that fires <see cref="Tick"/> once, a fixed time after its last <see cref="Start"/>.</summary>
public interface IQuietTimer
{
    /// <summary>Called when the time has passed without another Start.</summary>
    Action? Tick { get; set; }

    /// <summary>Whether a tick is pending.</summary>
    bool IsRunning { get; }

    /// <summary>Starts the countdown again from the beginning.</summary>
    void Start();

    /// <summary>Drops a pending tick.</summary>
    void Stop();
}

/// <summary>Starts waiting items only while the view rests, nearest first, a few at a time.</summary>
public sealed class FlipGuardQueue<T> where T : class
{
    private readonly IQuietTimer _timer;
    private readonly Func<T, double> _distance;
    private readonly Func<T, bool> _start;
    private readonly int _maxInFlight;
    private readonly List<T> _waiting = [];
    private bool _quiet;
    private bool _enabled = true;

    /// <param name="timer">The pause detector; its Tick is the caller's to wire to <see cref="OnQuiet"/>.</param>
    /// <param name="distance">How far an item is from where the user looks; the smallest starts first.</param>
    /// <param name="start">Starts an item and reports whether it did; a started item reports <see cref="Finished"/> once.</param>
    /// <param name="maxInFlight">How many started items may run at once.</param>
    public FlipGuardQueue(IQuietTimer timer, Func<T, double> distance, Func<T, bool> start, int maxInFlight)
    {
        _timer = timer ?? throw new ArgumentNullException(nameof(timer));
        _distance = distance ?? throw new ArgumentNullException(nameof(distance));
        _start = start ?? throw new ArgumentNullException(nameof(start));
        ArgumentOutOfRangeException.ThrowIfLessThan(maxInFlight, 1);
        _maxInFlight = maxInFlight;
    }

    /// <summary>How many items wait to start.</summary>
    public int WaitingCount => _waiting.Count;

    /// <summary>How many started items haven't finished.</summary>
    public int InFlight { get; private set; }

    /// <summary>How many items have been started in all.</summary>
    public long StartedCount { get; private set; }

    public bool IsWaiting(T item) => _waiting.Contains(item);

    /// <summary>Queues an item; it starts at the next rest, or now when the view is resting.</summary>
    public void Add(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!_waiting.Contains(item)) _waiting.Add(item);
        if (_quiet) StartWaiting();
        else if (!_timer.IsRunning) _timer.Start();
    }

    public void Remove(T item) => _waiting.Remove(item);

    /// <summary>Drops every waiting item; started ones still report <see cref="Finished"/>.</summary>
    public void Clear() => _waiting.Clear();

    /// <summary>Switches starting on or off; a switched-off queue keeps its waiting items.</summary>
    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (!enabled) return;
        if (_quiet) StartWaiting();
        else if (_waiting.Count > 0 && !_timer.IsRunning) _timer.Start();
    }

    /// <summary>The view moved: nothing new starts until it has rested again.</summary>
    public void BreakQuiet()
    {
        _quiet = false;
        _timer.Start();
    }

    /// <summary>The view has rested: start what waits.</summary>
    public void OnQuiet()
    {
        _quiet = true;
        StartWaiting();
    }

    /// <summary>A started item is done, which makes room for the next.</summary>
    public void Finished()
    {
        if (InFlight > 0) InFlight--;
        if (_quiet) StartWaiting();
    }

    private void StartWaiting()
    {
        while (_enabled && _quiet && InFlight < _maxInFlight && _waiting.Count > 0)
        {
            var next = _waiting.MinBy(_distance)!;
            _waiting.Remove(next);
            // Counted before it starts, since a start that completes at once reports Finished inside it.
            InFlight++;
            if (_start(next)) StartedCount++;
            else InFlight--;
        }
    }
}
