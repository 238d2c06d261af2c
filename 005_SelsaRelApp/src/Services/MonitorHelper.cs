/*
 * Work-area geometry in device pixels, for windows that place themselves rather than trusting
 * WPF's device-independent units across monitors with different scales. MonitorOf measures the
 * display a window is on, CenterIn centres a size in a work area, SetDeviceBounds moves a window
 * there, and ChooseFloatingBounds picks where the floating viewer opens: its remembered placement
 * while that is still on a display, otherwise centred on the main window's display.
 */
using System.Windows;
using System.Windows.Interop;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Services;

/// <summary>Measures displays and places windows on them, in device pixels.</summary>
public static class MonitorHelper
{
    /// <summary>How much of a remembered window must still be on a display for it to open there again.</summary>
    private const int MinVisible = 64;

    /// <summary>The display <paramref name="window"/> is on (the nearest, when it is on none); null without a window handle or when it can't be measured.</summary>
    public static MonitorInfo? MonitorOf(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = new WindowInteropHelper(window).Handle;
        return handle == nint.Zero ? null : Measure(NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST));
    }

    /// <summary>A <paramref name="width"/> by <paramref name="height"/> rectangle centred in <paramref name="workArea"/>, shrunk to fit it.</summary>
    public static Int32Rect CenterIn(Int32Rect workArea, int width, int height)
    {
        width = Math.Clamp(width, 1, Math.Max(1, workArea.Width));
        height = Math.Clamp(height, 1, Math.Max(1, workArea.Height));
        return new Int32Rect(workArea.X + (workArea.Width - width) / 2, workArea.Y + (workArea.Height - height) / 2, width, height);
    }

    /// <summary>Moves and sizes <paramref name="window"/> to <paramref name="bounds"/>, in device pixels; nothing before it has a handle.</summary>
    public static void SetDeviceBounds(Window window, Int32Rect bounds)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero || bounds.Width <= 0 || bounds.Height <= 0) return;
        NativeMethods.SetWindowPos(handle, nint.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Where the floating viewer opens: <paramref name="saved"/> while enough of it is on a display
    /// (shrunk to that display's work area), otherwise a window centred on the display of <paramref name="main"/>.
    /// </summary>
    public static (Int32Rect Bounds, bool Maximized) ChooseFloatingBounds(Window main, WindowPlacement? saved)
    {
        if (saved is { Width: > 0, Height: > 0 })
        {
            var rect = new NativeMethods.RECT { Left = saved.Left, Top = saved.Top, Right = saved.Left + saved.Width, Bottom = saved.Top + saved.Height };
            if (Measure(NativeMethods.MonitorFromRect(ref rect, NativeMethods.MONITOR_DEFAULTTONEAREST)) is { } monitor)
            {
                var area = monitor.WorkArea;
                int visibleWidth = Math.Min(rect.Right, area.X + area.Width) - Math.Max(rect.Left, area.X);
                int visibleHeight = Math.Min(rect.Bottom, area.Y + area.Height) - Math.Max(rect.Top, area.Y);
                if (visibleWidth >= MinVisible && visibleHeight >= MinVisible)
                    return (new Int32Rect(saved.Left, saved.Top, Math.Min(saved.Width, area.Width), Math.Min(saved.Height, area.Height)), saved.Maximized);
            }
        }

        // No usable placement: half the main window's display wide, most of it high.
        var display = MonitorOf(main) ?? Primary();
        if (display is null) return (new Int32Rect(0, 0, 800, 900), false);
        return (CenterIn(display.WorkArea, display.WorkArea.Width / 2, display.WorkArea.Height * 4 / 5), false);
    }

    /// <summary>The primary display.</summary>
    private static MonitorInfo? Primary()
    {
        var origin = new NativeMethods.RECT { Right = 1, Bottom = 1 };
        return Measure(NativeMethods.MonitorFromRect(ref origin, NativeMethods.MONITOR_DEFAULTTONEAREST));
    }

    private static MonitorInfo? Measure(nint monitor)
    {
        if (monitor == nint.Zero) return null;
        var info = new NativeMethods.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info)) return null;
        // Without a per-monitor DPI (older Windows) the display counts as unscaled.
        double scale = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out uint dpi, out _) == 0 && dpi > 0 ? dpi / 96.0 : 1.0;
        var work = info.rcWork;
        return new MonitorInfo(monitor, new Int32Rect(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top), scale,
            (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0);
    }
}
