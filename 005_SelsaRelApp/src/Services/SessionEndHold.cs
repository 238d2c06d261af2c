/*
 * Keeps Windows from ending the session unannounced while the view model reports unsaved work. It
 * registers a shutdown block reason on the window's handle and polls HasUnsavedWork on a
 * dispatcher timer until that turns false. Hold and Release share the timer and handle fields, so
 * only one hold exists at a time.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

using SelsaRel.App.ViewModels;

namespace SelsaRel.App.Services;

/// <summary>
/// Registers a reason that holds up the end of the Windows session while anything worth keeping
/// is unsaved, and lets go as soon as it has been dealt with.
/// </summary>
/// <remarks>
/// <para>
/// The hold is re-evaluated on one-second ticks rather than observing the view model,
/// because what counts as unsaved is more than the project's dirty flag. Sampling keeps the
/// hold a matter of <see cref="MainViewModel.HasUnsavedWork"/> being true. One second is no
/// hardship for someone shutting the machine down.
/// </para>
/// </remarks>
internal static class SessionEndHold
{
    /// <summary>How often the hold is re-examined.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);

    private static DispatcherTimer? _release;

    private static nint _window;

    /// <summary>
    /// Holds the session end while <paramref name="viewModel"/> has unsaved work,
    /// releasing again as soon as it has none.
    /// </summary>
    public static void Hold(Window window, MainViewModel viewModel)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // A window with no handle yet gets no hold.
        if (handle == nint.Zero)
        {
            return;
        }

        // Drops any earlier timer and reason, so repeated calls do not stack holds.
        Release();

        if (!NativeMethods.ShutdownBlockReasonCreate(
            handle,
            "Unsaved changes in " + viewModel.ProjectName))
        {
            AppLog.Warn(
                "The reason for holding up the end of the Windows session couldn't be set " +
                $"(error {Marshal.GetLastPInvokeError()})");
            return;
        }

        _window = handle;
        _release = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
        {
            Interval = CheckInterval,
        };
        // Once the view model reports no unsaved work, the hold and timer go away together. Work
        // that becomes unsaved later needs another Hold call.
        _release.Tick += (_, _) =>
        {
            if (!viewModel.HasUnsavedWork)
            {
                Release();
            }
        };
        _release.Start();
    }

    /// <summary>Lets a held reason go, if one is held.</summary>
    public static void Release()
    {
        _release?.Stop();
        _release = null;

        // Zero means no reason is registered, so calling Release again does nothing.
        if (_window == nint.Zero)
        {
            return;
        }

        NativeMethods.ShutdownBlockReasonDestroy(_window);
        _window = nint.Zero;
    }
}
