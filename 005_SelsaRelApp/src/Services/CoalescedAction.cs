/*
 * Runs an action once on its dispatcher however often it was scheduled before that turn came:
 * Schedule queues one run at the given priority, and further calls until it has run do nothing.
 */
using System.Windows.Threading;

namespace SelsaRel.App.Services;

/// <summary>Collapses a burst of requests into one run of an action on the dispatcher.</summary>
public sealed class CoalescedAction(Dispatcher dispatcher, DispatcherPriority priority, Action action)
{
    private readonly Dispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    private readonly Action _action = action ?? throw new ArgumentNullException(nameof(action));
    private int _pending;

    /// <summary>Queues a run unless one is already queued.</summary>
    public void Schedule()
    {
        if (Interlocked.Exchange(ref _pending, 1) != 0) return;
        _dispatcher.BeginInvoke(priority, Run);
    }

    private void Run()
    {
        // Cleared before the action runs, so a request made by the action itself queues a new run.
        Volatile.Write(ref _pending, 0);
        _action();
    }
}
