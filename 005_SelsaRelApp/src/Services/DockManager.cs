/*
 * Keeps the one page viewer in exactly one host at a time: the left or right column of the primary
 * window's grid, or an owned floating window. Each placement is saved to the view model's
 * settings. Initialize must run first and docks the viewer; RestoreFloating then reopens a saved
 * floating window once the primary window is on screen; Show and Cycle switch placement later;
 * Shutdown runs before the app closes its windows. Every move goes through Dock or Float, which
 * take the viewer out of its current host before re-hosting it and then update Mode, the view
 * model and the settings together.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SelsaRel.App.Views;
using SelsaRel.App.ViewModels;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Services;

/// <summary>
/// Moves the single <see cref="PageViewerControl"/> between the primary window's left column (off
/// by default), right column (on by default) and its own window. The control is never disposed and
/// never replaced: docking and floating only re-host it.
/// </summary>
public sealed class DockManager
{
    // The viewer stays usable and the workspace beside it keeps a minimum width.
    private const double MinViewerWidth = 300;
    private const double MinWorkspaceWidth = 400;
    private const double SplitterWidth = 6;
    /// <summary>
    /// Used when the saved docked width is not a finite number.
    /// </summary>
    private const double DefaultViewerWidth = 720;

    private readonly Window _main;
    private readonly PageViewerControl _viewer;
    private readonly MainViewModel _viewModel;
    private readonly KeyRouter _keyRouter;
    private readonly DockLayout _layout;

    /// <summary>
    /// Non-null only while a floating window is open; cleared by ReleaseFloating.
    /// </summary>
    private FloatingViewerWindow? _floating;
    private WindowBoundsTracker? _floatingBounds;
    /// <summary>
    /// The state a minimized floating window returns to when Show(Floating) raises it: Normal or
    /// Maximized, never Minimized.
    /// </summary>
    private WindowState _floatingRestoreState;
    /// <summary>
    /// Set by Initialize when the saved mode is Floating, and consumed once by RestoreFloating.
    /// </summary>
    private bool _restoreFloating;
    /// <summary>
    /// Once set, closing the floating window keeps the viewer in it, so the saved mode stays
    /// Floating for the next launch.
    /// </summary>
    private bool _shuttingDown;

    public DockManager(Window main, PageViewerControl viewer, MainViewModel viewModel, KeyRouter keyRouter, DockLayout layout)
    {
        _main = main;
        _viewer = viewer;
        _viewModel = viewModel;
        _keyRouter = keyRouter;
        _layout = layout;
        // A drag saves the new width, but only after the user releases the splitter.
        layout.LeftSplitter.DragCompleted += (_, _) => RememberDockedWidth();
        layout.RightSplitter.DragCompleted += (_, _) => RememberDockedWidth();
        // Resizing the window re-clamps the docked column so the workspace keeps its minimum
        // width.
        layout.Grid.SizeChanged += (_, _) => FitDockedColumn();
    }

    /// <summary>The current placement, or null until <see cref="Initialize"/> has run.</summary>
    public ViewerDockMode? Mode { get; private set; }

    private AppSettings Settings => _viewModel.Settings;

    /// <summary>Applies the remembered placement. An unusable one falls back to the right column.</summary>
    public void Initialize()
    {
        _restoreFloating = Settings.ViewerDock == ViewerDockMode.Floating;
        // Mode is still null here, so Dock never returns early. A saved floating placement docks
        // on its last side first, so the viewer has a host until the floating window can be
        // opened.
        Dock(_restoreFloating ? DockedSide(Settings.LastDockedSide) : DockedSide(Settings.ViewerDock));
    }

    /// <summary>Reopens the floating window once the primary window has been shown on screen.</summary>
    public void RestoreFloating()
    {
        if (!_restoreFloating)
        {
            return;
        }
        // Cleared before Float so that a second call does nothing.
        _restoreFloating = false;
        Float();
    }

    /// <summary>Shows the viewer in <paramref name="mode"/>; asking for the current mode only raises a floating window.</summary>
    public void Show(ViewerDockMode mode)
    {
        if (mode == ViewerDockMode.Floating)
        {
            Float();
            return;
        }
        Dock(mode);
    }

    /// <summary>Right, then left, then floating, then back to right.</summary>
    public void Cycle() => Show(Mode switch
    {
        ViewerDockMode.Right => ViewerDockMode.Left,
        ViewerDockMode.Left => ViewerDockMode.Floating,
        _ => ViewerDockMode.Right,
    });

    /// <summary>Records the floating window's last on-screen bounds so a relaunch can restore them.</summary>
    public void Shutdown()
    {
        _shuttingDown = true;
        RememberFloatingBounds();
    }

    private void Dock(ViewerDockMode side)
    {
        // Asking for the side already in use changes nothing, including the stored width.
        if (Mode == side)
        {
            return;
        }
        // Closes any floating window before re-hosting, because a WPF element can have only one
        // parent.
        CloseFloating();
        DetachViewer();
        var left = side == ViewerDockMode.Left;
        (left ? _layout.LeftHost : _layout.RightHost).Content = _viewer;
        // The width comes from the saved setting, not the current column, so a column shrunk by a
        // narrow window grows back when the window widens.
        var width = DockedWidth();
        // Only the chosen side gets a width; the other column and its splitter collapse to zero.
        SetDockColumns(_layout.LeftColumn, _layout.LeftSplitterColumn, _layout.LeftSplitter, left ? width : 0);
        SetDockColumns(_layout.RightColumn, _layout.RightSplitterColumn, _layout.RightSplitter, left ? 0 : width);
        Mode = side;
        _viewModel.ViewerPlacement = side;
        Settings.ViewerDock = side;
        // LastDockedSide is the side a closed floating window returns to.
        Settings.LastDockedSide = side;
    }

    private void Float()
    {
        // Asking to float while floating only raises the window, restoring it from minimized
        // first.
        if (Mode == ViewerDockMode.Floating)
        {
            if (_floating is { } existing)
            {
                if (existing.WindowState == WindowState.Minimized)
                {
                    existing.WindowState = _floatingRestoreState;
                }
                existing.Activate();
            }
            return;
        }
        DetachViewer();
        // Both dock columns collapse so the workspace takes the whole grid while the viewer
        // floats.
        SetDockColumns(_layout.LeftColumn, _layout.LeftSplitterColumn, _layout.LeftSplitter, 0);
        SetDockColumns(_layout.RightColumn, _layout.RightSplitterColumn, _layout.RightSplitter, 0);
        var (bounds, maximized) = MonitorHelper.ChooseFloatingBounds(_main, Settings.FloatingViewer);
        var window = new FloatingViewerWindow { Owner = _main, DataContext = _viewModel };
        var tracker = new WindowBoundsTracker(window);
        // WPF reports wrong bounds until the native size has been applied, so the device-pixel bounds
        // are set on SourceInitialized rather than through Left/Top/Width/Height.
        _floatingRestoreState = maximized ? WindowState.Maximized : WindowState.Normal;
        // Records the last non-minimized state, so raising a minimized window returns it to normal
        // or maximized as it was.
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState != WindowState.Minimized)
            {
                _floatingRestoreState = window.WindowState;
            }
        };
        window.SourceInitialized += (_, _) =>
        {
            MonitorHelper.SetDeviceBounds(window, bounds);
            // The tracker starts from the applied bounds, so closing the window without moving it
            // saves the same placement.
            tracker.Remember(bounds);
            if (maximized)
            {
                window.WindowState = WindowState.Maximized;
            }
        };
        window.ViewerHost.Content = _viewer;
        window.Closing += OnFloatingClosing;
        // Lets the floating window handle the same keys as the primary window; ReleaseFloating
        // detaches it.
        _keyRouter.Attach(window);
        _floating = window;
        _floatingBounds = tracker;
        Mode = ViewerDockMode.Floating;
        _viewModel.ViewerPlacement = ViewerDockMode.Floating;
        // LastDockedSide is left unchanged, so closing the floating window returns the viewer to
        // the side it came from.
        Settings.ViewerDock = ViewerDockMode.Floating;
        window.Show();
    }

    private void OnFloatingClosing(object? sender, CancelEventArgs e)
    {
        if (sender is not FloatingViewerWindow window)
        {
            return;
        }
        // Bounds are saved on every close, whether the app is shutting down or the user closed the
        // window.
        RememberFloatingBounds();
        if (_shuttingDown)
        {
            // The app is shutting this window down; the viewer stays where it is.
            return;
        }
        // Alt+F4 or the title-bar close button doubles as "return to the dock".
        ReleaseFloating(window);
        // ReleaseFloating has already cleared _floating, so CloseFloating inside Dock does nothing
        // and does not close this window a second time. Mode is still Floating, so Dock does not
        // return early.
        Dock(DockedSide(Settings.LastDockedSide));
        _main.Activate();
    }

    private void CloseFloating()
    {
        if (_floating is not { } window)
        {
            return;
        }
        RememberFloatingBounds();
        // Releasing first removes OnFloatingClosing, so the Close below does not re-enter it and
        // dock a second time.
        ReleaseFloating(window);
        window.Close();
        _main.Activate();
    }

    private void ReleaseFloating(FloatingViewerWindow window)
    {
        // Unsubscribing here keeps a programmatic Close from being treated as the user asking to
        // return to the dock.
        window.Closing -= OnFloatingClosing;
        _keyRouter.Detach(window);
        if (ReferenceEquals(window.ViewerHost.Content, _viewer))
        {
            window.ViewerHost.Content = null;
        }
        // _floating is cleared only when it is this same window, so releasing an older window
        // leaves a newer one in place.
        if (ReferenceEquals(_floating, window))
        {
            _floating = null;
            _floatingBounds = null;
        }
    }

    private void DetachViewer()
    {
        // Clears every host that holds the viewer, so it can be added to its new host without a
        // parent conflict.
        if (ReferenceEquals(_layout.LeftHost.Content, _viewer))
        {
            _layout.LeftHost.Content = null;
        }
        if (ReferenceEquals(_layout.RightHost.Content, _viewer))
        {
            _layout.RightHost.Content = null;
        }
        if (_floating is { } floating && ReferenceEquals(floating.ViewerHost.Content, _viewer))
        {
            floating.ViewerHost.Content = null;
        }
    }

    private void RememberDockedWidth()
    {
        if (Mode is not (ViewerDockMode.Left or ViewerDockMode.Right))
        {
            return;
        }
        var column = Mode == ViewerDockMode.Left ? _layout.LeftColumn : _layout.RightColumn;
        // A column narrower than the minimum, for example one still collapsed, is not saved.
        if (column.ActualWidth >= MinViewerWidth)
        {
            Settings.DockedViewerWidth = column.ActualWidth;
        }
    }

    /// <summary>Refits the docked viewer's column to the allowed width when the primary window is resized.</summary>
    private void FitDockedColumn()
    {
        if (Mode is not (ViewerDockMode.Left or ViewerDockMode.Right))
        {
            return;
        }
        var column = Mode == ViewerDockMode.Left ? _layout.LeftColumn : _layout.RightColumn;
        var width = DockedWidth();
        // Reassigns the width only when it is not already an absolute width within half a pixel of
        // the target. For example, on a 1000-pixel grid a saved 720 becomes 594 (1000 - 400 - 6).
        if (!column.Width.IsAbsolute || Math.Abs(column.Width.Value - width) >= 0.5)
        {
            column.Width = new GridLength(width);
        }
    }

    private void RememberFloatingBounds()
    {
        // Does nothing when no floating window is open or the tracker has no placement.
        if (_floatingBounds?.ToPlacement() is { } placement)
        {
            Settings.FloatingViewer = placement;
        }
    }

    private double DockedWidth()
    {
        // A non-finite saved width falls back to 720.
        var requested = double.IsFinite(Settings.DockedViewerWidth) ? Settings.DockedViewerWidth : DefaultViewerWidth;
        var gridWidth = _layout.Grid.ActualWidth;
        // Before layout the grid's ActualWidth is 0, so there is no upper limit yet. The maximum
        // is never below 300, so on a 600-pixel grid the viewer gets 300 even though the workspace
        // gets less than 400.
        var maximum = gridWidth > 0
            ? Math.Max(MinViewerWidth, gridWidth - MinWorkspaceWidth - SplitterWidth)
            : double.MaxValue;
        return Math.Clamp(requested, MinViewerWidth, maximum);
    }

    private static void SetDockColumns(ColumnDefinition viewerColumn, ColumnDefinition splitterColumn, GridSplitter splitter, double width)
    {
        // A width of 0 also clears MinWidth; otherwise the column's 300-pixel minimum would keep a
        // hidden side open.
        var visible = width > 0;
        viewerColumn.MinWidth = visible ? MinViewerWidth : 0;
        viewerColumn.Width = new GridLength(width);
        splitterColumn.Width = new GridLength(visible ? SplitterWidth : 0);
        splitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Only Left or Right may be docked; anything else docks on the right.</summary>
    private static ViewerDockMode DockedSide(ViewerDockMode mode) =>
        mode == ViewerDockMode.Left ? ViewerDockMode.Left : ViewerDockMode.Right;
}
