/*
 * Follows a window's restored bounds in device pixels as it is moved and resized, and whether it
 * is maximized, so its placement can be saved when it closes. Moves while maximized or minimized
 * are not its restored bounds and are ignored.
 */
using System.Windows;
using System.Windows.Interop;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Services;

/// <summary>Remembers where a window is, for <see cref="WindowPlacement"/>.</summary>
public sealed class WindowBoundsTracker
{
    private readonly Window _window;
    private Int32Rect? _bounds;
    private bool _maximized;

    public WindowBoundsTracker(Window window)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        window.LocationChanged += (_, _) => Measure();
        window.SizeChanged += (_, _) => Measure();
        // A minimized window keeps the maximized flag it had, so it reopens as it was before.
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState != WindowState.Minimized) _maximized = window.WindowState == WindowState.Maximized;
        };
    }

    /// <summary>Takes <paramref name="bounds"/> as the restored bounds, for a window just placed there.</summary>
    public void Remember(Int32Rect bounds) => _bounds = bounds;

    /// <summary>The placement to save; null while no bounds are known.</summary>
    public WindowPlacement? ToPlacement() =>
        _bounds is { Width: > 0, Height: > 0 } b ? new WindowPlacement(b.X, b.Y, b.Width, b.Height, _maximized) : null;

    private void Measure()
    {
        if (_window.WindowState != WindowState.Normal) return;
        var handle = new WindowInteropHelper(_window).Handle;
        if (handle != nint.Zero && NativeMethods.GetWindowRect(handle, out var rect))
            _bounds = new Int32Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }
}
