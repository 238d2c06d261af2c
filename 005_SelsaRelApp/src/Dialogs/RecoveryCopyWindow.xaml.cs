/*
 * Lets the user pick where recovery copies go (profile, next to the project, a custom folder, or
 * off) and hands the pick back as Choice when OK is pressed. Editing the folder or switching
 * options restarts a 400 ms debounce timer. When the timer fires, the folder is checked on a
 * thread-pool task, and the verdict is shown only if no newer edit has bumped _checkGeneration and
 * the window is still visible. Browse first probes the current folder with a one-second limit
 * before opening the folder picker. OK validates the folder text itself instead of relying on an
 * earlier check.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Microsoft.Win32;
using SelsaRel.App.Services;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Where crash copies go: the options and, for the custom folder, the last completed check's verdict next to it.
/// The folder checks run in the background so a share that never answers does not freeze the window.
/// </summary>
public partial class RecoveryCopyWindow : Window
{
    /// <summary>
    /// Debounce: a check starts only once typing pauses this long, because every keystroke restarts
    /// the timer.
    /// </summary>
    private static readonly TimeSpan CheckDelay = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Limit passed to ProbeFolder; unless the probe returns true, the picker opens without a start
    /// folder.
    /// </summary>
    private static readonly TimeSpan BrowseProbeTimeout = TimeSpan.FromSeconds(1);
    private readonly System.Windows.Threading.DispatcherTimer _checkDelay;
    /// <summary>
    /// False while the constructor sets up the controls, so the Checked and TextChanged events
    /// raised then don't schedule checks.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// Bumped on every edit, every option change and every rejected OK; a finished check whose
    /// captured value no longer matches is thrown away.
    /// </summary>
    private int _checkGeneration;
    /// <summary>
    /// True while the pre-browse probe runs, so repeated Browse clicks don't stack probes or
    /// pickers.
    /// </summary>
    private bool _browsing;

    /// <summary>Opens with the chosen place (and the custom folder) selected; the autosave interval is described in the intro.</summary>
    public RecoveryCopyWindow(RecoveryCopyLocation location, string? folder, int autosaveSeconds)
    {
        InitializeComponent();
        // A null cadence leads to the text describing the timed copy as off.
        Intro.Text = RecoveryCopies.DescribeCadence(autosaveSeconds) is { } cadence
            ? $"While a project has unsaved changes, SelsaRel writes a recovery copy of it {cadence} and offers it when the project is opened after a crash. The project file itself changes only when you save (or with File › Auto-save project)."
            : "The timed recovery copy is off (\"AutosaveSeconds\": 0 in settings.json): SelsaRel writes one only when it crashes or Windows ends the session, and offers it when the project is opened again. The project file itself changes only when you save (or with File › Auto-save project).";
        ProfileHint.Text = "%LOCALAPPDATA%\\SelsaRel\\recovery — never writes into case folders, shares or synced folders";
        ProfileChoice.ToolTip = RecoveryCopies.ProfileFolder;
        FolderInput.Text = folder ?? string.Empty;
        // Background priority lets input and rendering run ahead of the tick; creating the timer
        // on this window's dispatcher keeps OnCheckDelay on the UI thread.
        _checkDelay = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = CheckDelay };
        _checkDelay.Tick += OnCheckDelay;
        // Stopping on close keeps a pending tick from starting a check for a closed window.
        Closed += (_, _) => _checkDelay.Stop();
        // Any other value falls back to the profile option, which is also what Selected yields
        // when none of the other three is checked.
        var initial = location switch
        {
            RecoveryCopyLocation.NextToProject => NextToProjectChoice,
            RecoveryCopyLocation.Folder => FolderChoice,
            RecoveryCopyLocation.Off => OffChoice,
            _ => ProfileChoice,
        };
        initial.IsChecked = true;
        _ready = true;
        // Run explicitly because the Checked event from the line above fired before _ready was
        // set.
        UpdateFolderState();
        DialogHost.FocusOnLoad(this, initial);
    }

    /// <summary>The choice to apply, normalized; null when the dialog was cancelled.</summary>
    public RecoveryCopyChoice? Choice { get; private set; }

    private RecoveryCopyLocation Selected => NextToProjectChoice.IsChecked == true ? RecoveryCopyLocation.NextToProject : FolderChoice.IsChecked == true ? RecoveryCopyLocation.Folder : OffChoice.IsChecked == true ? RecoveryCopyLocation.Off : RecoveryCopyLocation.Reserve;

    private void OnChoiceChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        UpdateFolderState();
    }

    private void OnFolderTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        ScheduleCheck();
    }

    private void UpdateFolderState()
    {
        var custom = FolderChoice.IsChecked == true;
        FolderInput.IsEnabled = custom;
        BrowseButton.IsEnabled = custom;
        ScheduleCheck();
    }

    private void ScheduleCheck()
    {
        // Invalidates any check in flight first, so its verdict can't land beside newer text.
        _checkGeneration++;
        _checkDelay.Stop();
        SetStatus(string.Empty, "HintText");
        // Only a custom folder whose text passes ValidateFolderText is checked; otherwise the
        // status stays empty.
        if (FolderChoice.IsChecked == true && RecoveryCopies.ValidateFolderText(FolderInput.Text) is null) _checkDelay.Start();
    }

    private async void OnCheckDelay(object? sender, EventArgs e)
    {
        // Stopped at once so the repeating timer gives one check per pause.
        _checkDelay.Stop();
        // Generation and text are captured on the UI thread before the await; the background task
        // reads only this copy of the text.
        var generation = _checkGeneration;
        var folder = FolderInput.Text;
        SetStatus("Checking the folder…", "HintText");
        string? problem;
        try
        {
            problem = await Task.Run(() => RecoveryCopies.CheckFolder(folder));
        }
        catch (Exception ex)
        {
            // Off the UI thread since the folder can be a share that never answers; a failure becomes the problem shown.
            AppLog.Warn($"Checking the recovery copy folder {folder} failed", ex);
            // Trailing periods and spaces are trimmed because the message is embedded mid-sentence
            // in the warning below.
            problem = ex.Message.TrimEnd('.', ' ');
        }
        // Drops a verdict that a later edit superseded or that arrives after the window closed.
        if (generation != _checkGeneration || !IsVisible) return;
        if (problem is null) SetStatus("SelsaRel can write recovery copies in this folder.", "SuccessText");
        else SetStatus($"Can't write here now: {problem}. Until it can, recovery copies go to your Windows profile.", "WarningText");
    }

    private void SetStatus(string text, string style)
    {
        FolderStatus.Style = (Style)FindResource(style);
        FolderStatus.Text = text;
        if (text.Length > 0) UIElementAutomationPeer.CreatePeerForElement(FolderStatus)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private async void OnBrowse(object sender, RoutedEventArgs e)
    {
        if (_browsing) return;
        var dialog = new OpenFolderDialog { Title = "Choose the folder for recovery copies" };
        // When NormalizeFolder returns null, no probe runs and the picker opens at its default
        // location.
        var current = RecoveryCopies.NormalizeFolder(FolderInput.Text);
        if (current is not null)
        {
            // OpenFolderDialog parks in the dialog's default folder when the chosen one is gone; setting it first only helps
            // when it resolved now, and a probe that never answers must neither freeze the window nor pop the dialog up later.
            _browsing = true;
            bool? resolved;
            try
            {
                resolved = await Task.Run(() => RecoveryCopies.ProbeFolder(current, BrowseProbeTimeout));
            }
            finally
            {
                // Cleared in finally so a failing probe can't leave Browse blocked for good.
                _browsing = false;
            }
            if (!IsVisible) return; // Closed while the probe was running: show no dialog.
            if (resolved == true) dialog.InitialDirectory = current;
        }
        // Only a confirmed pick replaces the text; the TextChanged handler then schedules a fresh
        // check.
        if (DialogHost.ShowCommon(dialog, this)) FolderInput.Text = dialog.FolderName;
        FolderInput.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var location = Selected;
        if (location == RecoveryCopyLocation.Folder && RecoveryCopies.ValidateFolderText(FolderInput.Text) is { } problem)
        {
            // A half-typed path is not a finished check: no previous verdict may open the door onto it.
            _checkGeneration++;
            _checkDelay.Stop();
            SetStatus(problem, "WarningText");
            FolderInput.Focus();
            return;
        }
        // The normalized folder text is stored whatever option is chosen, not only for the custom
        // folder.
        Choice = new RecoveryCopyChoice(location, RecoveryCopies.NormalizeFolder(FolderInput.Text));
        // Setting DialogResult closes the dialog; cancelling leaves Choice null.
        DialogResult = true;
    }
}
