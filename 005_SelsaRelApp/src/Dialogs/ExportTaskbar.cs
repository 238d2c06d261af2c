/*
 * Shows the export on SelsaRel's taskbar button: a marquee while checking, the overall progress
 * while running, paused while cancelling, full when done and red when failed. The button belongs to
 * the window that owns the export dialog, so the dialog's owner is used once it has one.
 */
using System.Windows;
using System.Windows.Shell;

namespace SelsaRel.App.Dialogs;

/// <summary>The export's state on the taskbar button.</summary>
public sealed class ExportTaskbar : IDisposable
{
    private readonly Window _window;
    /// <summary>The window whose button shows the state, once something was shown.</summary>
    private Window? _shownOn;

    public ExportTaskbar(Window window)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
    }

    /// <summary>True while the button shows a failed run.</summary>
    public bool IsShowingFailure { get; private set; }

    public void ShowChecking() => Show(TaskbarItemProgressState.Indeterminate, 0);

    /// <summary>Shows <paramref name="fraction"/> (0 to 1) of the run done.</summary>
    public void ShowProgress(double fraction) =>
        Show(TaskbarItemProgressState.Normal, double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0);

    /// <summary>Keeps the progress reached, paused.</summary>
    public void ShowCancelling() => Show(TaskbarItemProgressState.Paused, null);

    public void ShowDone() => Show(TaskbarItemProgressState.Normal, 1);

    public void ShowFailed() => Show(TaskbarItemProgressState.Error, 1);

    public void Clear() => Show(TaskbarItemProgressState.None, 0);

    /// <summary>Takes the state off the button, which outlives the dialog.</summary>
    public void Dispose()
    {
        if (_shownOn is not null)
        {
            Clear();
        }
    }

    private void Show(TaskbarItemProgressState state, double? value)
    {
        var target = _shownOn ?? _window.Owner ?? _window;
        var info = target.TaskbarItemInfo ??= new TaskbarItemInfo();
        _shownOn = target;
        info.ProgressState = state;
        if (value is { } progress)
        {
            info.ProgressValue = progress;
        }

        IsShowingFailure = state == TaskbarItemProgressState.Error;
    }
}
