/*
 * Filters export progress reports before they reach an inner handler. Each report is checked under
 * a lock. It is passed on only if its stage differs from the last forwarded one, it completes its
 * stage, or at least a twentieth of a second has passed since the last forward.
 */
using SelsaRel.Core.Export;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// An <see cref="IProgress{ExportProgress}"/> decorator that DROPS rapid-fire updates before they reach an
/// inner handler (which marshals each one to the UI thread) — debounce. A page-granular stage can report
/// hundreds of times a second, enough to flood the dispatcher and freeze the UI before the dialog paints; the
/// comparison bar only needs a smooth tick stream. Forwards the first update of each stage, every time the
/// stage changes, each update that pushes <c>Ready</c> to its total, and otherwise no more often than once
/// per <see cref="MinInterval"/>. Pure decorator, unit-testable; lives app-side because the core report types
/// are WPF-free and the dialog that consumes it is.
/// </summary>
public sealed class ThrottledProgress : IProgress<ExportProgress>
{
    /// <summary>~20 updates/sec — faster than the eye resolves.</summary>
    private static readonly long MinInterval = System.Diagnostics.Stopwatch.Frequency / 20;

    private readonly IProgress<ExportProgress> _inner;
    private readonly object _gate = new();
    private long _lastForward;
    /// <summary>
    /// Null until the first report, so the first report always counts as a stage change and is
    /// forwarded.
    /// </summary>
    private ExportStage? _lastStage;

    public ThrottledProgress(IProgress<ExportProgress> inner) => _inner = inner;

    public void Report(ExportProgress value)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_gate)
        {
            // With a Total of 0 the completion test never applies, so such reports pass only on a
            // stage change or after the interval.
            var keep = value.Stage != _lastStage
                       || (value.Total > 0 && value.Completed >= value.Total)
                       || now - _lastForward >= MinInterval;
            if (!keep) return;
            _lastStage = value.Stage;
            _lastForward = now;
        }
        // Called after the lock is released, so a slow inner handler does not hold the gate.
        _inner.Report(value);
    }
}
