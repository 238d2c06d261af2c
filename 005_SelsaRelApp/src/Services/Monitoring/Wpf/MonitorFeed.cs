/*
 * Carries an export monitor's samples from its sampling thread to the dispatcher. Each sample is
 * posted to a one-slot mailbox; only the post that opens the mailbox queues a dispatcher call, and
 * that call takes whatever sample is newest by then. Once disposed, the feed unsubscribes and a
 * call still queued delivers nothing.
 */
using System.Windows.Threading;

namespace SelsaRel.App.Services.Monitoring.Wpf;

/// <summary>
/// The dispatcher side of the export monitor: hands the latest sample to a handler on the UI thread,
/// never a backlog of them.
/// </summary>
public sealed class MonitorFeed : IDisposable
{
    private readonly IExportMonitor _monitor;
    private readonly Dispatcher _dispatcher;
    private readonly Action<MonitorSample> _onSample;
    private readonly DispatcherPriority _priority;
    private readonly LatestValueMailbox<MonitorSample> _mailbox = new();
    private volatile bool _disposed;

    public MonitorFeed(IExportMonitor monitor, Dispatcher dispatcher, Action<MonitorSample> onSample, DispatcherPriority priority)
    {
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _onSample = onSample ?? throw new ArgumentNullException(nameof(onSample));
        _priority = priority;
        _monitor.Sampled += OnSampled;
    }

    /// <summary>Stops delivering; a delivery already queued on the dispatcher finds the feed gone and does nothing.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _monitor.Sampled -= OnSampled;
    }

    /// <summary>The monitor's thread: store the sample, and wake the dispatcher only when no wake-up is queued.</summary>
    private void OnSampled(object? sender, MonitorSample sample)
    {
        if (!_disposed && _mailbox.Post(sample))
        {
            _dispatcher.BeginInvoke(_priority, new Action(Deliver));
        }
    }

    private void Deliver()
    {
        if (!_disposed && _mailbox.Take() is { } sample)
        {
            _onSample(sample);
        }
    }
}
