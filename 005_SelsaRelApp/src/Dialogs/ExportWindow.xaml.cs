/*
 * Turns the export view model's property changes, announcements and run-ended event into window
 * behaviour: focus moves, taskbar states, keep-awake, process speed, and a window that grows to
 * fit the details. The handlers are wired in the constructor before Loaded applies the starting
 * phase and runs the first check. A run's end releases keep-awake and returns the speed to
 * background. Closing during a run cancels it and sets a flag, and OnExport closes the window once
 * ExportAsync returns. Choosing a page in any of the lists sets RequestedPage and closes the
 * window, so the host reads it afterwards.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using SelsaRel.App.Services;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using MessageBox = System.Windows.MessageBox;
using UiKeyboard = System.Windows.Input.Keyboard;
using UiModifierKeys = System.Windows.Input.ModifierKeys;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The export dialog: checks the project, lets the output names be reviewed, runs the export with live
/// progress (optionally in the background), and reports what came out. Anything announced onscreen is
/// also raised to the screen reader through the element's automation peer.
/// </summary>
public partial class ExportWindow : Window
{
    /// <summary>
    /// Extra height, in device-independent units, added to the window when the details open;
    /// FitDetails caps it to the monitor's work area.
    /// </summary>
    private const double DetailsExtraHeight = 420;

    // Copying to the clipboard can lose a race with another program holding it: retry a handful of times
    // before giving up.
    private const int ClipboardAttempts = 5;
    /// <summary>
    /// With 5 attempts and 150 ms between them, a busy clipboard costs at most four waits, about
    /// 600 ms, before the copy is given up.
    /// </summary>
    private static readonly TimeSpan ClipboardRetryDelay = TimeSpan.FromMilliseconds(150);

    // Win32 messages sent when the user's move/resize loop starts and ends.
    private const int WmEnterSizeMove = 0x0231;
    private const int WmExitSizeMove = 0x0232;

    /// <summary>
    /// Called with this window as owner; it returns whether the settings were saved, which decides
    /// whether the project is checked again.
    /// </summary>
    private readonly Func<Window, bool> _openSettings;
    /// <summary>
    /// Null when the caller gave no reader; RefreshOptions then keeps the current options.
    /// </summary>
    private readonly Func<ExportWindowOptions>? _readOptions;
    /// <summary>
    /// Replaced by RefreshOptions; its KeepAwake value is read when a run starts.
    /// </summary>
    private ExportWindowOptions _options;
    private readonly ExportTaskbar _taskbar;
    /// <summary>
    /// Owned by this window and disposed in OnClosed.
    /// </summary>
    private readonly ExportProcessSpeed _processSpeed = new();

    // A run that was asked not to let the machine sleep holds KeepAwake from its start until it ends.
    private KeepAwake? _keepAwake;

    // The window was closed during a run: once the run winds down, the window closes on its own.
    private bool _closeWhenIdle;

    /// <summary>
    /// Null until the details template has built its list; OnEventLogLoaded records it.
    /// </summary>
    private ListBox? _eventLog;

    // "Issues" may be clicked before the event log has loaded: it is focused once it has.
    private bool _focusEventLogWhenLoaded;

    // Set once the user has resized the window by hand, so the details no longer refit it.
    private bool _userResized;
    /// <summary>
    /// Captured at the start of each move/resize loop and compared when the loop ends.
    /// </summary>
    private Size _sizeAtMoveStart;

    // The window's height and top before the details grew it, plus where it stood after growing.
    private (double Height, double Top, double Left, double GrownTop)? _beforeDetails;

    public ExportWindow(
        SelsaRel.Core.Editing.ProjectSession session,
        Func<SelsaRel.Core.Export.ProductionExporter> exporterFactory,
        Func<Window, bool> openSettings,
        SelsaRel.App.Services.WorkerPoolService? workers = null,
        ExportWindowOptions? options = null,
        Func<ExportWindowOptions>? readOptions = null)
    {
        InitializeComponent();

        // The export window offers Settings too: the same dialog, opened over it.
        _openSettings = openSettings;

        // Read again after Settings closes, so changed options reach this window.
        _readOptions = readOptions;
        // Precedence: options passed in, then the reader's current options, then defaults.
        _options = options ?? readOptions?.Invoke() ?? new ExportWindowOptions();

        ViewModel = new ExportViewModel(session, exporterFactory, workers, _options);
        DataContext = ViewModel;
        _taskbar = new ExportTaskbar(this);

        // Subscribed before Loaded, so the first check's phase and property changes are all seen.
        ViewModel.PropertyChanged += OnViewModelChanged;
        ViewModel.Announced += OnAnnounced;
        ViewModel.RunEnded += OnRunEnded;

        // The window handle exists only from SourceInitialized on, so the message hook can't be
        // added earlier.
        SourceInitialized += (_, _) => WatchUserResize();
        Loaded += async (_, _) =>
        {
            // No PropertyChanged has fired for the starting phase, so the taskbar is set from it
            // by hand before the check begins.
            OnPhaseChanged();
            await CheckAsync();
        };
    }

    public ExportViewModel ViewModel { get; }

    /// <summary>
    /// The page the caller should show once the window has closed: set only when the user asked to go to
    /// a page from the event log or from the low-confidence or failed-recognition lists. When null the
    /// host shows its default.
    /// </summary>
    public int? RequestedPage { get; private set; }

    /// <summary>
    /// Used on load and after Settings; focus moves only once the check has settled which actions
    /// are possible.
    /// </summary>
    private async Task CheckAsync()
    {
        await ViewModel.CheckAsync();
        FocusPrimaryAction();
    }

    /// <summary>Puts the keyboard where the next sensible key goes: Export when it can run, the folder once it has succeeded, else Close.</summary>
    private void FocusPrimaryAction()
    {
        // The order matters: a window that can export again focuses Export even after an earlier
        // success.
        if (ViewModel.CanExport)
        {
            ExportButton.Focus();
        }
        else if (ViewModel.IsSucceeded)
        {
            OpenFolderButton.Focus();
        }
        else
        {
            CloseButton.Focus();
        }
    }

    // ===================================================================================================
    // Commands
    // ===================================================================================================

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        // Pushes a half-typed name into its binding, so CanExport and the run see what the user
        // typed.
        DialogHost.CommitFocusedTextBox();
        if (!ViewModel.CanExport)
        {
            return;
        }

        // Cleared so a close request left over from an earlier run can't close the window at the
        // end of this one.
        _closeWhenIdle = false;

        // The Export button is disabled during the run, so the keyboard moves to Close meanwhile.
        CloseButton.Focus();
        // While this awaits, OnClosing may set _closeWhenIdle; it is read once the run has wound
        // down.
        await ViewModel.ExportAsync();
        if (_closeWhenIdle)
        {
            // The window was closed during the run: it goes now that the run has wound down.
            Close();
            return;
        }

        FocusPrimaryAction();
    }

    private async void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.CanOpenSettings)
        {
            return;
        }

        DialogHost.CommitFocusedTextBox();

        // The names typed in the review boxes are committed first; a change to them calls for a new check too.
        bool namesChanged = ViewModel.CommitOutputNames();

        // Runs whether or not the names changed; the options are then read again even when nothing
        // was saved.
        bool saved = _openSettings(this);
        // Updates _options before any new check, so the next run's keep-awake choice follows the
        // saved settings.
        RefreshOptions();

        // If Settings was cancelled and the names stayed the same, the existing check result
        // stands.
        if (saved || namesChanged)
        {
            await CheckAsync();
        }
    }

    private void RefreshOptions()
    {
        // Null without a reader: the options in hand stay.
        ExportWindowOptions? fresh = _readOptions?.Invoke();
        if (fresh is null)
        {
            return;
        }

        // A changed "start in background" is followed only while the toggle can still be changed.
        if (fresh.StartInBackground != _options.StartInBackground && ViewModel.CanToggleBackground)
        {
            // Compared with the old saved value, not with the toggle, so a toggle the user flipped
            // by hand is kept when the saved setting didn't change.
            ViewModel.IsBackground = fresh.StartInBackground;
        }

        _options = fresh;
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Prefers the volume folder once the export has named one; otherwise the output folder.
        string folder = ViewModel.VolumeFolder.Length > 0 ? ViewModel.VolumeFolder : ViewModel.OutputFolder;
        // An empty path or a folder that was never created gets a warning naming it, rather than
        // opening Explorer somewhere else.
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            DialogHost.Alert(
                this,
                "Can't open the folder",
                $"The {ViewModel.FolderWord} isn't there: the export stopped before writing to it.{Environment.NewLine}{folder}",
                MessageKind.Warning);
            return;
        }

        try
        {
            // The path is quoted so that folders with spaces open as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            DialogHost.Alert(
                this,
                "Can't open the folder",
                $"{folder}{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                MessageKind.Error);
        }
    }

    /// <summary>The Close button — the same as pressing Escape.</summary>
    private void OnCloseButton(object sender, RoutedEventArgs e) => RequestClose();

    /// <summary>
    /// Opens the details showing only the run's issues, and puts the keyboard on the event log.
    /// </summary>
    private void OnIssues(object sender, RoutedEventArgs e)
    {
        // Expanding raises IsDetailsExpanded, which lets FitDetails grow the window.
        ViewModel.IsDetailsExpanded = true;
        ViewModel.IssuesOnly = true;

        // The details were only just opened, so the log may not be built yet: then it is focused
        // once it has loaded (OnEventLogLoaded).
        if (_eventLog is { IsLoaded: true, IsVisible: true } current)
        {
            // The list is already on screen, so it can take focus at once.
            FocusEventLog(current);
        }
        else
        {
            _focusEventLogWhenLoaded = true;
        }
    }

    private void OnEventLogLoaded(object sender, RoutedEventArgs e)
    {
        // The template can build its list again; the most recently loaded one is the one later
        // Issues clicks focus.
        _eventLog = (ListBox)sender;
        if (!_focusEventLogWhenLoaded)
        {
            return;
        }

        _focusEventLogWhenLoaded = false;
        FocusEventLog(_eventLog);
    }

    private static void FocusEventLog(ListBox list)
    {
        list.Focus();
        // Picks the first row only when nothing is selected, so an earlier selection survives; an
        // empty log gets focus but no selection.
        if (list.Items.Count > 0 && list.SelectedIndex < 0)
        {
            list.SelectedIndex = 0;
        }

        if (list.SelectedItem is { } selected)
        {
            list.ScrollIntoView(selected);
        }
    }

    private async void OnEventLogKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ListBox list)
        {
            return;
        }

        // Ctrl+C copies the selected rows in the log's own order, one per line.
        if (e.Key == Key.C && UiKeyboard.Modifiers == UiModifierKeys.Control)
        {
            e.Handled = true;
            // SelectedItems follows the order rows were picked in, so they are sorted by position:
            // picking row 5 then row 2 copies row 2 first.
            string text = string.Join(
                Environment.NewLine,
                list.SelectedItems.Cast<ExportLogEntry>()
                    .OrderBy(entry => list.Items.IndexOf(entry))
                    .Select(entry => entry.ToString()));
            // A failed copy was already logged by TrySetClipboardAsync; this copy shows no note
            // and no alert.
            if (await TrySetClipboardAsync(text))
            {
                ViewModel.ShowNote("Copied the selected events.");
            }

            return;
        }

        // Marked handled only when a page was opened, so Enter on an event without a page keeps
        // its usual meaning.
        if (e.Key == Key.Enter)
        {
            if (GoToEventPage(list))
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>A double-click on a row is the pointer equivalent of Enter.</summary>
    private void OnEventLogDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a row counts; clicks on the scrollbar or empty space find no
        // ListBoxItem and are ignored.
        if (sender is ListBox list
            && e.OriginalSource is System.Windows.DependencyObject source
            && ItemsControl.ContainerFromElement(list, source) is ListBoxItem)
        {
            GoToEventPage(list);
        }
    }

    /// <summary>Closes the window to open the selected event's page — only a succeeded export's events have one.</summary>
    private bool GoToEventPage(ListBox list)
    {
        // Entries with no page index, or any entry from a run that didn't succeed, return false
        // and leave the window open.
        if (ViewModel.IsSucceeded && list.SelectedItem is ExportLogEntry { PageIndex: int page })
        {
            // Set before Close, so the host finds it once the window has closed.
            RequestedPage = page;
            Close();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copies the export details to the clipboard — never to a file.
    /// </summary>
    private async void OnCopyDetails(object sender, RoutedEventArgs e)
    {
        // Building the details can fail: that is reported instead of ending the app.
        string text;
        try
        {
            // Built on the spot from the view model's current state, so it reflects the run as it
            // stands.
            text = ViewModel.BuildDetailsText();
        }
        catch (Exception ex)
        {
            // Logged first so the failure is on record even after the alert is dismissed.
            AppLog.Warn("The export details couldn't be put together", ex);
            DialogHost.Alert(this, "Can't copy the details", ex.Message, MessageKind.Error);
            return;
        }

        if (await TrySetClipboardAsync(text))
        {
            ViewModel.ShowNote("Copied the export details to the clipboard (nothing is sent anywhere).");
        }
        else
        {
            DialogHost.Alert(
                this,
                "Can't copy the details",
                "Another program is using the clipboard. Try again in a moment.",
                MessageKind.Warning);
        }
    }

    /// <summary>Copies the output folder's path to the clipboard.</summary>
    private async void OnCopyOutputPath(object sender, RoutedEventArgs e)
    {
        // An empty folder path short-circuits: the clipboard is never touched and nothing is
        // shown.
        bool copied = ViewModel.OutputFolder.Length > 0 && await TrySetClipboardAsync(ViewModel.OutputFolder);
        if (copied)
        {
            ViewModel.ShowNote("Copied the output folder's path.");
        }
    }

    /// <summary>
    /// An async retry: the delay is awaited outside the catch clauses, while the set stays inside
    /// them — so the attempt that loses its last race is the one that logs.
    /// </summary>
    private static async Task<bool> TrySetClipboardAsync(string text)
    {
        // Each pass tries once; only the last pass's failure is logged and reported.
        for (int attempt = 1; attempt <= ClipboardAttempts; attempt++)
        {
            int retry = 0;
            try
            {
                // copy: true asks for the text to stay on the clipboard after the app has exited.
                Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException) when (attempt < ClipboardAttempts)
            {
                // Marks that this attempt lost and another follows; the last attempt falls through
                // to the next catch instead.
                retry = 1;
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                AppLog.Warn("The clipboard stayed busy", ex);
                return false;
            }

            // Example: five failures wait after attempts 1 to 4, then attempt 5 logs and returns
            // false.
            if (retry == 1) await Task.Delay(ClipboardRetryDelay);
        }

        // Reached only if ClipboardAttempts were below 1, since every pass either returns or
        // waits.
        return false;
    }

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        // The view model decides which log file to offer.
        string file = ViewModel.LogFileToOpen;
        if (!File.Exists(file))
        {
            DialogHost.Alert(this, "Can't open the log", $"The log file isn't there:{Environment.NewLine}{file}", MessageKind.Warning);
            return;
        }

        try
        {
            // Opens the log with its associated program; a Win32Exception, as when none is
            // associated, falls back to Explorer with the file selected.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            try
            {
                // /select, opens the containing folder with the file highlighted.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                DialogHost.Alert(this, "Can't open the log", $"{file}{Environment.NewLine}{Environment.NewLine}{ex.Message}", MessageKind.Error);
            }
        }
    }

    // ===================================================================================================
    // Feedback to the rest of the window
    // ===================================================================================================

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each property name maps to one reaction; other properties are left to bindings.
        if (e.PropertyName == nameof(ExportViewModel.Phase))
        {
            OnPhaseChanged();
        }
        else if (e.PropertyName == nameof(ExportViewModel.OverallProgress))
        {
            // Progress reported outside Running, for example while cancelling, leaves the
            // taskbar's cancelling state alone.
            if (ViewModel.Phase == ExportPhase.Running)
            {
                _taskbar.ShowProgress(ViewModel.OverallProgress);
            }
        }
        else if (e.PropertyName == nameof(ExportViewModel.IsBackground))
        {
            // The background toggle changed during a run: the speed follows it now.
            if (ViewModel.Phase == ExportPhase.Running)
            {
                // A toggle change outside a run is picked up when the next run starts, in
                // OnPhaseChanged.
                _processSpeed.Apply(foreground: !ViewModel.IsBackground);
            }
        }
        else if (e.PropertyName is nameof(ExportViewModel.IsDetailsExpanded)
                 or nameof(ExportViewModel.IsDetailsAvailable))
        {
            // Either flag can change whether the details are on screen, so both refit the window.
            FitDetails();
        }
        else if (e.PropertyName == nameof(ExportViewModel.OutputNames))
        {
            // New output names: their problems get announced when shown.
            AnnounceNameProblems();
        }
    }

    /// <summary>
    /// Has each name's problem line announced to the screen reader when it is shown.
    /// </summary>
    private void AnnounceNameProblems()
    {
        // No names to review means no problem lines to announce.
        if (ViewModel.OutputNames is not { } names)
        {
            return;
        }

        // Pairs each problem property with the TextBlock that shows it, so the screen reader reads
        // the line on screen.
        DialogHost.AnnounceWhenShown(names, nameof(SplitNameReviewNamesViewModel.CombinedProblem), ReviewCombinedProblem);
        DialogHost.AnnounceWhenShown(names, nameof(SplitNameReviewNamesViewModel.PortfolioProblem), ReviewPortfolioProblem);
    }

    private void OnPhaseChanged()
    {
        switch (ViewModel.Phase)
        {
            case ExportPhase.Checking:
                // A failure shown by the previous run survives a re-check, so the red taskbar
                // state isn't wiped before the user has seen it.
                if (!_taskbar.IsShowingFailure)
                {
                    _taskbar.ShowChecking();
                }

                break;
            // Review clears checking progress, unless a failure is still being shown.
            case ExportPhase.Review:
                if (!_taskbar.IsShowingFailure)
                {
                    _taskbar.Clear();
                }

                break;
            case ExportPhase.Running:
                // Starts the taskbar at zero, so the previous run's progress isn't shown.
                _taskbar.ShowProgress(0);

                // Held from the first instant of the run, or the machine could go to sleep before the
                // first document finishes.
                if (_options.KeepAwake && _keepAwake is null)
                {
                    // The null check keeps a second Begin from replacing a hold that is already
                    // open.
                    _keepAwake = KeepAwake.Begin();
                }

                // The background toggle as it stands when the run starts sets the speed.
                _processSpeed.Apply(foreground: !ViewModel.IsBackground);
                break;
            case ExportPhase.Cancelling:
                // Cancelling has a state of its own; progress no longer updates it (see
                // OnViewModelChanged).
                _taskbar.ShowCancelling();
                break;
        }
    }

    private void OnRunEnded(object? sender, ExportRunOutcome outcome)
    {
        // Only runs started with KeepAwake hold one; otherwise this does nothing.
        _keepAwake?.Dispose();
        _keepAwake = null;

        // The run is over either way.
        _processSpeed.Apply(foreground: false);

        // Cancelled runs and any other outcome clear the taskbar rather than mark it.
        switch (outcome)
        {
            case ExportRunOutcome.Succeeded:
                _taskbar.ShowDone();
                break;
            case ExportRunOutcome.Failed:
                _taskbar.ShowFailed();
                break;
            default:
                _taskbar.Clear();
                break;
        }
    }

    /// <summary>Raises an automation event on the right element — the heading for an update, the status line for news.</summary>
    private void OnAnnounced(object? sender, ExportAnnouncement announcement)
    {
        // Nothing to do when no assistive technology is listening.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            return;
        }

        // Stage announcements go to StageHeading, all others to AnnouncementLine, the line bound
        // to Note.
        FrameworkElement target = announcement.Target == ExportAnnouncementTarget.Stage ? StageHeading : AnnouncementLine;
        // A hidden element isn't read, so raising an event on it is skipped.
        if (!target.IsVisible)
        {
            return;
        }

        // Set each time, since one element can carry both polite and assertive news.
        AutomationProperties.SetLiveSetting(target, announcement.Assertive ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        (UIElementAutomationPeer.FromElement(target) ?? UIElementAutomationPeer.CreatePeerForElement(target))?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Grows the window for the details when they open — no taller than the monitor's work area allows —
    /// and gives that height back when they close.
    /// </summary>
    private void FitDetails()
    {
        // The details count as shown only when expanded and available; either flag turning false
        // shrinks the window back.
        bool expanded = ViewModel.IsDetailsExpanded && ViewModel.IsDetailsAvailable;

        // A hand-resized window is left alone, and a maximized one has nothing left to grow into.
        if (_userResized || WindowState != WindowState.Normal)
        {
            return;
        }

        // Closing: the height goes back to what it was, and the top edge too if the window hasn't
        // moved since it grew.
        if (!expanded)
        {
            // Nothing recorded means the window never grew (or was resized by hand since), so
            // there is nothing to give back.
            if (_beforeDetails is (var height, var top, var left, var lastTop))
            {
                _beforeDetails = null;
                // The record is cleared first, so a second close does nothing.
                Height = height;

                // A 1-unit tolerance absorbs rounding; if the user has moved the window since it
                // grew, its top stays where they put it.
                if (Math.Abs(Left - left) <= 1 && Math.Abs(Top - lastTop) <= 1)
                {
                    Top = top;
                }
            }

            return;
        }

        // Already grown for the details.
        if (_beforeDetails is not null)
        {
            // Opening again while already grown would otherwise add the extra height twice.
            return;
        }

        // Without a monitor or a usable scale, the work area can't be converted, so the window
        // keeps its size.
        var monitor = MonitorHelper.MonitorOf(this);
        if (monitor is null || monitor.Scale <= 0)
        {
            return;
        }

        // WorkArea is in device pixels and is divided by the scale to get window units.
        double scale = monitor.Scale;
        double workAreaTop = monitor.WorkArea.Y / scale;
        // Example: a 2160-pixel-high work area at scale 2 is 1080 units high.
        double workAreaHeight = monitor.WorkArea.Height / scale;

        // The window grows by the details' height, but never past the work area's height less a margin.
        double before = ActualHeight > 0 ? ActualHeight : Height;
        // Example: a 520-unit window in a 1080-unit work area grows to min(940, 1064) = 940; in a
        // 900-unit work area it reaches only 884.
        double taken = Math.Min(before + DetailsExtraHeight, workAreaHeight - 16);
        // Growing by a unit or less isn't worth it: a 520-unit window in a 530-unit work area
        // would get 514 and is left alone.
        if (taken <= before + 1)
        {
            return;
        }

        // Taken before any shift, so closing can put the top back.
        double topBefore = Top;
        Height = taken;
        // The window's bottom edge keeps 8 units clear of the work area's bottom.
        double workAreaBottom = workAreaTop + workAreaHeight - 8;
        if (Top + taken > workAreaBottom)
        {
            // Example: work area top 0 and height 1080 give a bottom of 1072; a 940-unit window at
            // top 200 would reach 1140, so the top moves to max(8, 132) = 132.
            Top = Math.Max(workAreaTop + 8, workAreaBottom - taken);
        }

        // Left and the top after any shift are stored so closing can tell whether the window has
        // moved since.
        _beforeDetails = (before, topBefore, Left, Top);
    }

    /// <summary>Watches the message loop for the user's own resizing of the window — see <see cref="_userResized"/>.</summary>
    private void WatchUserResize()
    {
        // Without an HwndSource there is no message loop to hook, and hand resizes go unnoticed.
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.AddHook(WindowProc);
        }
    }

    /// <summary>
    /// Notes the window's size when the user's move/resize loop starts; if it ends with a different size,
    /// the window counts as resized by hand and the details no longer refit it.
    /// </summary>
    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // This message also starts a plain move; only a size change at the end counts.
        if (msg == WmEnterSizeMove)
        {
            _sizeAtMoveStart = new Size(ActualWidth, ActualHeight);
        }
        else if (msg == WmExitSizeMove && (Math.Abs(ActualWidth - _sizeAtMoveStart.Width) > 1 || Math.Abs(ActualHeight - _sizeAtMoveStart.Height) > 1))
        {
            // From now on FitDetails neither grows nor shrinks the window.
            _userResized = true;
            // Dropping the record means closing the details won't shrink a window the user has
            // sized.
            _beforeDetails = null;
        }

        // handled is never set, so every message goes on to default processing.
        return IntPtr.Zero;
    }

    // ===================================================================================================
    // Going to a page
    // ===================================================================================================

    private void OnGoToLowConfidencePage(object sender, RoutedEventArgs e) => GoToSelectedLowConfidencePage();

    private void OnLowConfidenceListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is System.Windows.DependencyObject source
            && ItemsControl.ContainerFromElement(LowConfidenceList, source) is ListBoxItem)
        {
            GoToSelectedLowConfidencePage();
        }
    }

    private void OnLowConfidenceListKeyDown(object sender, KeyEventArgs e)
    {
        // Without a selection Enter keeps its usual meaning.
        if (e.Key != Key.Enter || ViewModel.SelectedLowConfidencePage is null)
        {
            return;
        }

        // Enter on a selected row does what the button next to the list does.
        e.Handled = true;
        GoToSelectedLowConfidencePage();
    }

    private void GoToSelectedLowConfidencePage()
    {
        // No selection or a row with no page index leaves the window open, as does a run that
        // didn't succeed.
        if (ViewModel.IsSucceeded && ViewModel.SelectedLowConfidencePage?.PageIndex is { } page)
        {
            RequestedPage = page;
            Close();
        }
    }

    private void OnGoToFailedPage(object sender, RoutedEventArgs e) => GoToSelectedFailedPage();

    private void OnOcrFailureListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is System.Windows.DependencyObject source
            && ItemsControl.ContainerFromElement(OcrFailureList, source) is ListBoxItem)
        {
            GoToSelectedFailedPage();
        }
    }

    private void OnOcrFailureListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || ViewModel.SelectedOcrFailure is null)
        {
            return;
        }

        // Enter on a selected row does what the button next to the list does.
        e.Handled = true;
        GoToSelectedFailedPage();
    }

    private void GoToSelectedFailedPage()
    {
        // Only a succeeded export's failures lead to a page.
        if (ViewModel.IsSucceeded && ViewModel.SelectedOcrFailure is { } failure)
        {
            RequestedPage = failure.PageIndex;
            Close();
        }
    }

    /// <summary>
    /// Holding Alt+B would flip the background toggle on every key repeat: only the first press counts.
    /// Escape asks to close the window.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt shortcuts arrive as Key.System with the real key in SystemKey; only the repeats are
        // swallowed, so the first Alt+B still toggles.
        if (e.Key == Key.System && e.SystemKey == Key.B && e.IsRepeat)
        {
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is consumed so it doesn't also trigger a cancel button.
        e.Handled = true;
        RequestClose();
    }

    private void RequestClose()
    {
        // While the documents are still being exported, confirm before giving them up.
        switch (ViewModel.Phase)
        {
            // Cancel leaves the window open, so the user sees the run wind down; only closing the
            // window sets it to close itself afterwards.
            case ExportPhase.Running:
                if (!ConfirmCancel()) return;
                ViewModel.Cancel();
                break;
            // A second request while cancelling does nothing.
            case ExportPhase.Cancelling:
                break;
            default:
                Close();
                break;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // When the view model is not busy, the close goes ahead.
        if (!ViewModel.IsBusy)
        {
            return;
        }

        // The close is always stopped here; whether the run is cancelled is decided below.
        e.Cancel = true;
        // A declined confirmation keeps the run going and the window open; while already
        // cancelling, no question is asked.
        if (ViewModel.Phase == ExportPhase.Running && !ConfirmCancel())
        {
            return;
        }

        // The window stays open while the run winds down, and closes itself once it has (see OnExport).
        if (!ViewModel.IsBusy)
        {
            // The run may have ended while the confirmation was open, leaving nothing to cancel;
            // the window stays and a later close goes through.
            return;
        }

        // Read by OnExport once ExportAsync returns; its Close then passes this handler because
        // the view model is no longer busy.
        _closeWhenIdle = true;
        ViewModel.CancelForClose();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The view model is closed before the window-owned helpers are released.
        ViewModel.Close();

        // Released here too, in case the run ends after the window is gone.
        _keepAwake?.Dispose();
        _keepAwake = null;

        // Disposed after any keep-awake hold has been released.
        _processSpeed.Dispose();
        _taskbar.Dispose();
    }

    /// <summary>
    /// "_Stop export" gives the stop button its access key; the question text comes from the view
    /// model.
    /// </summary>
    private bool ConfirmCancel() =>
        DialogHost.Confirm(this, "Cancel the export?", ViewModel.CancelQuestion, "_Stop export", "Keep exporting", MessageKind.Warning, true);
}
