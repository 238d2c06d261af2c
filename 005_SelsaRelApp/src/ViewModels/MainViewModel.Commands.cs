/*
 * Routes every command from menus, buttons and shortcuts through one gate that drops it while busy
 * or unavailable, handles breaks, review and undo here, hands the rest to the WorkspaceController,
 * and falls back to shell actions such as files, panes, zoom and dialogs. AttachSession wires a
 * ProjectSession, its controller and a fresh SessionContext, and the session and controller events
 * then keep review progress, image caches, row collections, background text-layer work, autosave
 * and the settings bar in step. Status messages expire on a restarted timer, while a warning slot
 * keeps one outcome until a later one replaces it or its own note clears it. Dispose unhooks all
 * of this once, and the scheduled settings-bar refresh checks the same disposed flag.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Persistence;
using SelsaRel.App.Dialogs;
using SelsaRel.App.Services;
using SelsaRel.Licensing;
using SelsaRel.Pdf;
using SelsaRel.Updates;
using SelsaRel.Workers;

namespace SelsaRel.App.ViewModels;

/// <summary>The main window: menus, toolbar, panes, status bar, and file actions.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    #region Commands and navigation

    /// <summary>
    /// Runs a command from a button, menu or shortcut: breaks and review commands here, then the
    /// workspace's own commands, then the shell commands (Open, New, Export, panes, zoom, and so on).
    /// <para>
    /// Nothing runs while <see cref="IsBusy"/> is set or while the command is unavailable.
    /// <paramref name="source"/> names the menu or toolbar button for the log.
    /// </para>
    /// </summary>
    public void Execute(CommandId command, string source)
    {
        // A long operation runs without blocking the window; commands that arrive meanwhile are
        // ignored, however they arrive.
        if (IsBusy || !CommandInfo.IsAvailable(command))
        {
            return;
        }

        // A named split takes document breaks only; keyboard and menu routes get the same answer.
        if (command == CommandId.MarkAttachment && IsSplitName)
        {
            // MarkAttachment is caught before the shared break path, so in a named split it never
            // reaches ExecuteBreak or the controller.
            ShowStatus(DocumentsOnlyMessage);
            return;
        }

        // Break commands share one path, so every route reports the change the same way.
        if (command is CommandId.MarkDocument or CommandId.MarkAttachment or CommandId.ClearBreak)
        {
            ExecuteBreak(command, source);
            return;
        }

        // The completion flag comes from the cached progress in _review, which RecountReview and
        // OnReviewChanged keep current.
        if (command == CommandId.NextUnreviewedPage && _review.IsComplete)
        {
            // Every page is already reviewed: the keystroke does nothing and says why.
            ShowStatus("Every page has been reviewed");
            return;
        }

        if (command == CommandId.ResetReviewProgress)
        {
            // Counted before the reset; the current page is reviewed again the moment it lands.
            int current = Controller.CurrentPage;
            // Casting to uint folds the negative check and the upper bound into one comparison: a
            // current page of -1 becomes a huge unsigned value and fails, so no page is read.
            bool currentReviewed = (uint)current < (uint)Session.PageCount && Session.Pages[current].Reviewed;
            // Example: 5 pages reviewed, the current one among them, gives 4; if only the current
            // page was reviewed the result is 0 and nothing resets, since the reset would mark
            // that page reviewed again at once.
            int reviewed = _review.ReviewedCount - (currentReviewed ? 1 : 0);
            if (reviewed <= 0)
            {
                ShowStatus("No page has been reviewed yet");
                return;
            }

            Controller.Execute(command);
            AppLog.Info($"Review progress reset ({N(reviewed)} pages were reviewed), by " + source);
            // The Undo entry is empty when undo has no shortcut, and the message then leaves out
            // the hint.
            string resetUndo = Shortcuts["Undo"];
            ShowStatus(resetUndo.Length > 0 ? "Review progress reset · " + resetUndo + " to undo" : "Review progress reset");
            return;
        }

        // The description is read before the step: afterwards it would describe the other direction.
        if (command is CommandId.Undo or CommandId.Redo)
        {
            string? description = command == CommandId.Undo ? Session.UndoDescription : Session.RedoDescription;
            Controller.Execute(command);
            // A null description means there was no step to take, and nothing is logged.
            if (description is not null)
            {
                AppLog.Info((command == CommandId.Undo ? "Undo" : "Redo") + ": " + description + ", by " + source);
            }
            return;
        }

        // Controller.Execute returns true when the workspace handled the command; only unhandled
        // commands reach the shell switch.
        if (Controller.Execute(command))
        {
            return;
        }

        ExecuteShellCommand(command);
    }

    /// <summary>Starts a page into its own document, or closes the document it was in, and says what happened.</summary>
    private void ExecuteBreak(CommandId command, string source)
    {
        // The page's break state is captured before the command so the report can compare before
        // and after.
        int page = Controller.CurrentPage;
        bool hadPage = page >= 0 && page < Session.PageCount;
        BreakType before = hadPage ? Session.Pages[page].Break : BreakType.None;
        // The index may treat a page as a document start even when its own Break is not Document;
        // such a page opens no name box below.
        bool effectiveBefore = hadPage && Session.Index.EffectiveBreak(page) == BreakType.Document;

        Controller.Execute(command);

        // Without a current page there is nothing to report.
        if (page < 0 || page >= Session.PageCount)
        {
            return;
        }

        // The break is read again after the command, and BreakChange.Describe returns an empty
        // string when before and after match.
        BreakType after = Session.Pages[page].Break;
        string howItChanged = BreakChange.Describe(before, after);
        if (howItChanged.Length == 0)
        {
            // The page was already in that state.
            return;
        }

        string name = BreakPageName(page);
        AppLog.Info($"Break: {howItChanged} at page {N(page + 1)} ({name}), by " + source);

        string undo = Shortcuts["Undo"];
        ShowStatus(undo.Length > 0 ? $"{howItChanged} at {name} · {undo} to undo" : howItChanged + " at " + name);

        // Example: a page with no break, not already a document start, that gets a document break
        // in a named split opens the name box; removing a break or re-marking an existing start
        // does not.
        if (IsSplitName && after == BreakType.Document && before != BreakType.Document && !effectiveBefore)
        {
            // A new document in a named split needs a name of its own.
            OpenNameBoxForBreak(page);
        }
    }

    /// <summary>The page's own name, for the report after a break (<c>page 6</c>, or its Bates name).</summary>
    /// <remarks>
    /// In a named split, or when the page has no name that can be worked out, the plain page number is used.
    /// </remarks>
    private string BreakPageName(int page)
    {
        if (IsSplitName)
        {
            return "page " + N(page + 1);
        }

        // Numbering can throw; the failure is logged and the plain page number is used instead.
        try
        {
            // Excluded pages are never named, and an empty page id also falls through to the page
            // number.
            if (!Session.Pages[page].Excluded && Context.Numbering.GetPageId(page) is { Length: > 0 } name)
            {
                return name;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Naming page {page + 1} for the break report failed", ex);
        }

        return "page " + N(page + 1);
    }

    /// <summary>Moves the workspace to a page.</summary>
    public void NavigateTo(int pageIndex) => Controller.GoTo(pageIndex);

    #endregion

    #region Zoom handling

    /// <summary>Sets a custom zoom (the percentage box and the slider) and pins <see cref="SelsaRel.Core.Persistence.ZoomMode.Custom"/>.</summary>
    public void SetCustomZoom(double zoom)
    {
        // The zoom is held between MinZoom and MaxZoom: a request of 12 becomes 8.0.
        CustomZoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ZoomMode = ZoomMode.Custom;
    }

    /// <summary>Records the duration of the last page rendering (from the viewer) or null when it came from the cache.</summary>
    public void ReportRender(TimeSpan? elapsed)
    {
        _lastRender = elapsed;
        // _hasRender tells "nothing rendered yet" apart from a null duration, which means the page
        // came from the cache.
        _hasRender = true;
        // The duration is stored whether or not the render time is shown; only the status text
        // depends on ShowRenderTime.
        if (ShowRenderTime)
        {
            StatusRender = FormatRender(elapsed);
        }
    }

    /// <summary>Formats a render duration for the status bar.</summary>
    private static string FormatRender(TimeSpan? elapsed) =>
        elapsed is { } last ? $"Render {last.TotalMilliseconds:N0} ms" : "Render: cached";

    /// <summary>
    /// Writes a short message in the status bar: what a keystroke did. If <paramref name="detail"/>
    /// names why, the bar carries that in its tooltip.
    /// </summary>
    public void ShowStatus(string message, string? detail = null)
    {
        StatusMessage = message;
        StatusMessageDetail = detail;
        // Stopping and then starting the timer restarts the countdown, so each new message gets
        // the full display time.
        _statusMessageTimer.Stop();
        _statusMessageTimer.Start();
    }

    /// <summary>
    /// Writes an outcome that has to be remembered (a failed operation, an interrupted one): the
    /// short line expires like every other message, but the outcome also takes over the warning
    /// spot. A later outcome replaces this one.
    /// </summary>
    public void ShowStatusWarning(string message, string titleNote, string? detail = null)
    {
        ShowStatus(message, detail);
        // Without a detail the message itself becomes the warning's detail text.
        SetWarning((message, titleNote, detail ?? message));
    }

    /// <summary>Clears the warning, but only if it is still the one with this note: a later outcome stays where it is.</summary>
    private void ClearStatusWarning(string titleNote)
    {
        // A null warning also returns here, since its note cannot match.
        if (_warning?.Note != titleNote)
        {
            return;
        }

        SetWarning(null);
    }

    /// <summary>
    /// Shows <paramref name="warning"/> in the warning spot and names it in the title bar; null
    /// clears it.
    /// </summary>
    private void SetWarning((string Message, string TitleNote, string Detail)? warning)
    {
        _warning = warning;
        StatusWarningNote = warning?.TitleNote ?? "";
        StatusWarningDetail = warning?.Detail ?? "";
        // The title is rebuilt so the note appears in it or leaves it together with the warning
        // spot.
        UpdateTitle();
    }

    /// <summary>Asks the running long operation to stop.</summary>
    public void CancelBusy() => _busyCancellation?.Cancel();

    /// <summary>Re-reads the visible thumbnails and the map's thumbnails.</summary>
    public void RefreshVisibleThumbnails()
    {
        // The loop runs over a copy of the realized set, so the set may change while items refresh
        // without disturbing the enumeration.
        foreach (ThumbnailItemViewModel item in Context.RealizedThumbnails.ToArray())
        {
            item.Refresh();
        }

        Map.RefreshThumbnails();
    }

    #endregion

    #region Project lifecycle

    /// <summary>Saves the shell settings as they are at this moment, with the recent projects.</summary>
    public void SaveSettings()
    {
        // Recent projects are copied into the settings first, so they are saved with everything
        // else.
        Settings.RecentProjects = RecentProjects.Select(r => r.Path).ToList();
        try
        {
            // The two flags tell the store which choices this instance changed; they are cleared
            // only after a successful save, so a failed save keeps them for the next attempt.
            AppSettingsStore.SaveKeepingRecoveryCopyChoice(Settings, _recoveryChoiceChangedHere, _defaultOutputFolderChangedHere);
            _recoveryChoiceChangedHere = false;
            _defaultOutputFolderChangedHere = false;
        }
        catch (Exception ex)
        {
            // A failed save is logged only; the user sees no message.
            AppLog.Warn("Settings could not be saved", ex);
        }
    }

    #endregion

    #region Disposal

    /// <summary>Releases the timers, the handler-subscriptions, and the cache threads of the session and the shell.</summary>
    public void Dispose()
    {
        // A second call returns at once, so Dispose can be called more than once.
        if (_disposed)
        {
            return;
        }

        // The flag is set before anything is released, so RefreshSettingsBar, which checks it,
        // does nothing from here on.
        _disposed = true;
        _saveTimer?.Stop();
        _inputMonitor?.Detach();
        Licensing.StatusChanged -= OnLicenceStatusChanged;
        KeyMap.Changed -= OnKeyMapChanged;
        DetachUpdates();
        Map.Detach();
        _statusMessageTimer.Stop();
        _settingsBarDelay.Stop();
        _textLayerDelay.Stop();
        StartKeyboard.Dispose();
        CancelTextLayerCount();
        Session.Changed -= OnSessionChanged;
        Controller.CurrentPageChanged -= OnControllerPageChanged;
        _untitledAutosaveLock?.Dispose();
        _projectLock?.Dispose();
        _backgroundOcr.ProgressChanged -= OnBackgroundOcrProgress;
        // Its progress handler is removed before the background text-layer work is disposed.
        _backgroundOcr.Dispose();
        Workers.StateChanged -= OnWorkersStateChanged;
        Workers.PoolReplacing -= OnWorkerPoolReplacing;
        Workers.SettingsChanged -= OnWorkerSettingsChanged;
        Workers.PowerSourceChanged -= OnPowerSourceChanged;
        Workers.Failed -= OnWorkerFailed;
        // The worker pool and the PDF services are disposed last, after every handler that could
        // reach them has been removed.
        Workers.Dispose();
        Pdf.Dispose();
    }

    #endregion

    #region Navigation and run commands

    [RelayCommand]
    private void GoToReviewBlock(int block)
    {
        // An out-of-range block index is ignored, like any request while busy.
        if (IsBusy || block < 0 || block >= _review.BlockCount)
        {
            return;
        }

        ReviewBlock bar = _review.Block(block);

        // Into the block: its first page no one clicked through, or its first page when they
        // all have been.
        int target = SelsaRel.Core.Editing.ReviewProgress.FirstUnreviewed(Session.Pages, bar.FirstPage, bar.EndPage);
        // FirstUnreviewed returns a negative value when every page in the block is reviewed, and
        // the move then lands on the block's first page.
        NavigateTo(target >= 0 ? target : bar.FirstPage);
    }

    /// <summary>Goes to a typed page number, or says why it could not.</summary>
    /// <returns>What the shell puts in the status bar; null when the page was found.</returns>
    public string? GoToPageNumber(string text)
    {
        if (IsBusy || !HasPages)
        {
            // The same check answers both cases; the busy message wins when both apply.
            return IsBusy ? "SelsaRel is busy: try again in a moment" : "There are no pages yet";
        }

        // The text is checked against the page count, and a valid entry yields the index handed to
        // NavigateTo.
        if (!PageNumberInput.TryParse(text, Session.PageCount, out int pageIndex))
        {
            // Example: with 25 pages, "40" gives "There's no page 40: the pages run from 1 to 25",
            // and a blank box asks for a number from 1 to 25.
            string message = string.IsNullOrWhiteSpace(text)
                ? "Type a page number from 1 to " + N(Session.PageCount)
                : "There's no page " + text.Trim() + ": the pages run from 1 to " + N(Session.PageCount);
            ShowStatus(message);
            // The message is both shown in the status bar and returned, so the caller can also
            // keep it by the input box.
            return message;
        }

        NavigateTo(pageIndex);
        return null;
    }

    /// <summary>
    /// CanRun gates the menu item; Execute checks busy and availability again, because shortcuts
    /// reach it without this command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private void Run(CommandId command) => Execute(command, "the Edit menu");

    [RelayCommand(CanExecute = nameof(CanRun))]
    private void RunButton(CommandId command)
    {
        // Only the log tells the sources apart; every button runs the same Execute path.
        string source = command switch
        {
            CommandId.MarkDocument => "the Doc button",
            CommandId.MarkAttachment => "the Family button",
            _ => "a unitize button",
        };
        Execute(command, source);
    }

    /// <summary>
    /// Undo and Redo need history, view and page commands need pages, other workspace commands need
    /// pages, and shell-only commands such as Open or New run with none.
    /// </summary>
    private bool CanRun(CommandId command) =>
        !IsBusy && CommandInfo.IsAvailable(command) &&
        (command switch
        {
            CommandId.Undo => Session.CanUndo,
            CommandId.Redo => Session.CanRedo,
            CommandId.ZoomIn or CommandId.ZoomOut or CommandId.ScrollUp or CommandId.ScrollDown => HasPages,
            CommandId.GoTo or CommandId.EditNote or CommandId.EditDocumentTitle or CommandId.ExportProduction => HasPages,
            _ => !Controller.IsCoreCommand(command) || HasPages,
        });

    /// <summary>Whether this command acts on pages: the workspace's own commands, and the shell's view and page commands.</summary>
    public bool NeedsPages(CommandId command) => Controller.IsCoreCommand(command) || command is
        CommandId.ZoomIn or CommandId.ZoomOut or CommandId.ZoomFitPage or CommandId.ZoomFitWidth or
        CommandId.ScrollUp or CommandId.ScrollDown or CommandId.SwitchListView or CommandId.PreviousListView or
        CommandId.GoTo or CommandId.EditNote or CommandId.EditDocumentTitle;

    #endregion

    #region Settings bar actions

    /// <summary>
    /// Runs the settings bar's click action on a pill: the settings dialog on the tab the pill
    /// edits, or the export settings in a named split.
    /// </summary>
    public void OpenProductionSettings(SettingsPill pill)
    {
        // A null pill throws before the busy check, so the guard never hides a bad call.
        ArgumentNullException.ThrowIfNull(pill);

        if (IsBusy || !HasPages)
        {
            return;
        }

        // In a named split the pill's tab and schema are not used; the export settings open
        // instead.
        if (IsSplitName)
        {
            EditSplitNameExportSettings();
        }
        else
        {
            EditProductionSettings(pill.Tab, pill.SchemaId);
        }
    }

    #endregion

    #region Tools

    /// <summary>
    /// Changes how the map draws: thumbnails or document bands. Choosing the density already set
    /// refreshes the menu's options instead.
    /// </summary>
    [RelayCommand]
    private void SetMapDensity(MapDensity density)
    {
        // Raising the two flags when the value is unchanged makes bound menu items read the
        // current choice again.
        if (MapDensity != density)
        {
            MapDensity = density;
        }
        else
        {
            OnPropertyChanged(nameof(IsMapThumbnails));
            OnPropertyChanged(nameof(IsMapDiagram));
        }
    }

    /// <summary>Shows or hides the document map's grid overlay.</summary>
    [RelayCommand]
    private void ToggleMapGrid() => ShowMapGrid = !ShowMapGrid;

    #endregion

    #region Theme

    /// <summary>
    /// Changes the app theme. When the requested value is the one already set, the menu's radio
    /// options are refreshed instead.
    /// </summary>
    [RelayCommand]
    private void SetTheme(AppTheme theme)
    {
        // Raising the three flags when the theme is unchanged makes the radio items read the
        // current choice again.
        if (Theme != theme)
        {
            Theme = theme;
        }
        else
        {
            OnPropertyChanged(nameof(IsSystemTheme));
            OnPropertyChanged(nameof(IsLightTheme));
            OnPropertyChanged(nameof(IsDarkTheme));
        }
    }

    #endregion

    #region Pane and view commands

    [RelayCommand]
    private void ShowDocuments() => ShowList(ListViewKind.Documents);

    [RelayCommand]
    private void ShowPages() => ShowList(ListViewKind.Pages);

    [RelayCommand]
    private void ShowMap() => ShowList(ListViewKind.Map);

    /// <summary>Switches the main panel's view; the setter raises the notifications that the buttons and segments refresh through.</summary>
    private void ShowList(ListViewKind kind)
    {
        if (kind == ListViewKind.Map && IsSplitName)
        {
            // A named split has no map; the documents list stands in for it.
            kind = ListViewKind.Documents;
        }

        // When the view would not change, the notifications go out anyway, so the buttons and
        // tabs hold to the choice in every case.
        if (CurrentList != kind)
        {
            CurrentList = kind;
        }
        else
        {
            OnPropertyChanged(nameof(IsDocumentsView));
            OnPropertyChanged(nameof(IsPagesView));
            OnPropertyChanged(nameof(IsMapView));
        }
    }

    #endregion

    #region Shell commands

    [RelayCommand]
    private void CancelBusyOperation() => CancelBusy();

    /// <summary>
    /// When there is no main window nothing happens.
    /// </summary>
    [RelayCommand]
    private void Exit() => Application.Current.MainWindow?.Close();

    /// <summary>
    /// Opens Explorer on the log folder, so someone with a failure can find what was written.
    /// A failed attempt says where the logs are.
    /// </summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        // Opening the logs acknowledges a one-off outcome; a lasting condition stays until it passes.
        if (_warning is { } warning && !ConditionNotes.Contains(warning.Note))
        {
            SetWarning(null);
        }

        try
        {
            // The folder is created first so Explorer can open it even before anything has been
            // logged; an existing folder is left as it is.
            Directory.CreateDirectory(AppLog.LogFolder);
            // UseShellExecute hands the folder path to the shell, which opens it in Explorer.
            Process.Start(new ProcessStartInfo { FileName = AppLog.LogFolder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Opening the log folder failed", ex);
            // When Explorer cannot be started, the folder path is shown instead so the logs can
            // still be found.
            ShowStatus("Logs are in " + AppLog.LogFolder);
        }
    }

    /// <summary>
    /// The title reflects the licence status, so every status change rebuilds it.
    /// </summary>
    private void OnLicenceStatusChanged(object? sender, LicenceStatus status) => UpdateTitle();

    private void OnKeyMapChanged(object? sender, EventArgs e)
    {
        // The tab tooltips and the tabs hint show shortcuts; raise the changes so the bindings
        // re-read the new shortcuts.
        OnPropertyChanged(nameof(ListTabsHint));
        OnPropertyChanged(nameof(DocumentsTabToolTip));
        OnPropertyChanged(nameof(PagesTabToolTip));
        OnPropertyChanged(nameof(MapTabToolTip));
    }

    private void ExecuteShellCommand(CommandId command)
    {
        // Commands with no case here do nothing.
        switch (command)
        {
            case CommandId.ZoomIn or CommandId.ZoomOut or CommandId.ScrollUp or CommandId.ScrollDown
                or CommandId.PreviousPage or CommandId.NextPage or CommandId.FirstPage or CommandId.LastPage
                or CommandId.DockViewerLeft or CommandId.DockViewerRight or CommandId.FloatViewer or CommandId.CycleViewerDock:
                // The viewer holds the page's scroll position, and the window its placement, so the view asks for the motion.
                ViewCommandRequested?.Invoke(this, command);
                break;
            case CommandId.ZoomFitPage:
                // Only the mode is set; the view works out the zoom that fits.
                ZoomMode = ZoomMode.FitPage;
                break;
            case CommandId.ZoomFitWidth:
                ZoomMode = ZoomMode.FitWidth;
                break;
            case CommandId.ToggleThumbnails:
                ShowThumbnails = !ShowThumbnails;
                break;
            case CommandId.SwitchListView:
                // The cycle is told whether the map can be offered at the moment.
                CurrentList = ListViewKinds.Next(CurrentList, IsMapAvailable);
                break;
            case CommandId.PreviousListView:
                CurrentList = ListViewKinds.Previous(CurrentList, IsMapAvailable);
                break;
            case CommandId.ToggleSettingsBar:
                ShowSettingsBar = !ShowSettingsBar;
                break;
            case CommandId.ToggleSettingsBarPinned:
                SettingsBarPinned = !SettingsBarPinned;
                break;
            case CommandId.ToggleStatusBar:
                ShowStatusBar = !ShowStatusBar;
                break;
            case CommandId.ToggleRenderTime:
                ShowRenderTime = !ShowRenderTime;
                break;
            case CommandId.ToggleViewerDetails:
                ViewerDetailsExpanded = !ViewerDetailsExpanded;
                break;
            case CommandId.GoTo:
                ShowGoTo();
                break;
            case CommandId.EditNote:
                EditNote();
                break;
            case CommandId.EditDocumentTitle:
                // A named split edits the document's name; otherwise the document title is edited.
                if (IsSplitName)
                {
                    EditDocumentName();
                }
                else
                {
                    EditDocumentTitle();
                }

                break;
            case CommandId.ShowShortcuts:
                Dialogs.ShowKeyboardMap(Owner, KeyMap, IsSplitName);
                break;
            case CommandId.CustomizeShortcuts:
                Dialogs.ShowCustomizeShortcuts(Owner, KeyMap);
                break;
            case CommandId.NewProject:
                // RunAsync is not awaited, so Execute returns at once while the file action runs;
                // its failures are reported through RunAsync.
                RunAsync(() => NewProjectAsync());
                break;
            case CommandId.OpenProject:
                RunAsync(() => OpenProjectAsync());
                break;
            case CommandId.SaveProject:
                RunAsync(SaveAsync);
                break;
            case CommandId.SaveProjectAs:
                RunAsync(SaveAsAsync);
                break;
            case CommandId.ImportPdfs:
                RunAsync(() => ImportAsync());
                break;
            case CommandId.ExportProduction:
                Export();
                break;
            case CommandId.ProductionSettings:
                if (IsSplitName)
                {
                    EditSplitNameExportSettings();
                }
                else
                {
                    // Outside a named split the settings dialog opens on the Numbering tab.
                    EditProductionSettings(ProductionSettingsTab.Numbering);
                }

                break;
            case CommandId.ToggleProjectAutoSave:
                ToggleProjectAutoSave();
                break;
            case CommandId.RecoveryCopySettings:
                EditRecoveryCopySettings();
                break;
            case CommandId.ShowProjectInfo:
                ShowProjectInfo();
                break;
            case CommandId.ShowPreferences:
                ShowPreferences();
                break;
            case CommandId.UnitizeCurrentPdfs:
                RunAsync(UnitizeCurrentPdfsAsync);
                break;
        }
    }

    /// <summary>Opens the project information window: what the project is and where its files live.</summary>
    private void ShowProjectInfo()
    {
        if (IsBusy)
        {
            return;
        }

        // IsSplitName is read inside the callback when a settings link is used, so the editor
        // matches the mode at that moment.
        Dialogs.ShowProjectInfo(Owner, BuildProjectSummary, (owner, tab) => IsSplitName ? EditSplitNameExportSettings(owner) : EditProductionSettings(tab, null, owner));
    }

    /// <summary>Shows the app-level preferences and, on OK, applies and saves the theme and the default output folder.</summary>
    private void ShowPreferences()
    {
        // The dialog previews themes through the callback, so the theme on opening is kept to
        // restore on Cancel.
        AppTheme openedTheme = Theme;
        PreferencesChoice? choice = Dialogs.ShowPreferences(Owner, Settings.DefaultOutputFolder, Theme, theme => Theme = theme);
        if (choice is null)
        {
            Theme = openedTheme;
            return;
        }

        Theme = choice.Theme;
        // An ordinal comparison; a change from null to a folder, or back, counts as a change.
        bool folderChanged = !string.Equals(Settings.DefaultOutputFolder, choice.DefaultOutputFolder, StringComparison.Ordinal);
        // The effective folder is taken before the new value is stored, so the open project can be
        // compared against the old default.
        string previousFolder = Settings.EffectiveDefaultOutputFolder;
        Settings.DefaultOutputFolder = choice.DefaultOutputFolder;
        // The OR keeps a folder change from an earlier, not yet saved choice.
        _defaultOutputFolderChangedHere = _defaultOutputFolderChangedHere || folderChanged;
        // Settings are saved before the folder check, so a theme change is saved even when the
        // folder stayed the same.
        SaveSettings();

        if (!folderChanged)
        {
            return;
        }

        // A null folder means the built-in default folder is used again.
        AppLog.Info("Default output folder for new projects changed" + (choice.DefaultOutputFolder is null ? " (back to Documents\\SelsaRel Productions)" : ""));
        if (IsUntouchedNewProject(previousFolder))
        {
            // An untouched new project takes the new folder too.
            Session.Project.Export.OutputFolder = Settings.EffectiveDefaultOutputFolder;
            ScheduleSettingsBarRefresh(immediate: true);
            ShowStatus("New projects, and this empty one, start with the output folder " + Settings.EffectiveDefaultOutputFolder + ".");
        }
        else
        {
            ShowStatus("New projects start with the output folder " + Settings.EffectiveDefaultOutputFolder + ". The open project keeps its own.");
        }
    }

    #endregion

    #region Internals

    /// <summary>Runs a file action from a button or menu, reporting failures.</summary>
    private async void RunAsync(Func<Task> operation)
    {
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            AppLog.Error("Operation failed", ex);
            ShowError("Something went wrong", ex.Message);
        }
    }

    /// <summary>Attaches a project session: viewer, controller, collections, and counters.</summary>
    [MemberNotNull(nameof(Session), nameof(Controller), nameof(Context), nameof(Thumbnails), nameof(Documents), nameof(PageRows), nameof(Map))]
    private void AttachSession(ProjectSession session, IReadOnlySet<int> unavailableSources, IReadOnlyDictionary<int, int>? truncatedSources = null)
    {
        // On the first attach there is no old session; later, the old session's handlers are
        // removed before it is replaced.
        if (Session is not null && Controller is not null)
        {
            Session.Changed -= OnSessionChanged;
            Session.ReviewChanged -= OnReviewChanged;
            Controller.CurrentPageChanged -= OnControllerPageChanged;
        }

        Session = session;
        // Render statistics belong to the old session and are cleared so the status bar starts
        // empty.
        _hasRender = false;
        _lastRender = null;
        StatusRender = "";
        // BigStep is at least 1 even when the setting holds zero or a negative number.
        Controller = new WorkspaceController(session) { BigStep = Math.Max(1, Settings.BigStep) };

        // The context's caches are fresh; every row must ask it, not a value from the old one.
        SessionContext context = Context = new SessionContext(this, session, unavailableSources, truncatedSources);
        session.Changed += OnSessionChanged;

        // Review changes recount the review progress.
        session.ReviewChanged += OnReviewChanged;
        Controller.CurrentPageChanged += OnControllerPageChanged;
        // Change tracking and autosave start from the new session's state.
        _shadow.Reset(session.Pages);
        // The save scheduler starts from the new session's revision, so attaching counts as no
        // change.
        _saveScheduler.Reset(session.Revision);
        // The file stamp and any pending closing session are dropped along with the old project.
        _projectFileStamp = null;
        _closingSession = null;

        // An outcome that outlived its session is gone with it: a new project starts clean.
        ClearStatusWarning(AutoSaveFailedNote);
        ClearStatusWarning(AutoSavePausedNote);
        // Recovery copies recorded for the old project are forgotten.
        ForgetRecoveryCopies();

        // Each row collection gets the page or document count and a factory that binds every row
        // to the new context.
        Thumbnails = new RowCollection<ThumbnailItemViewModel>(session.PageCount, i => new ThumbnailItemViewModel(context, i));
        Documents = new RowCollection<DocumentRowViewModel>(session.Index.Documents.Count, i => new DocumentRowViewModel(context, i));
        PageRows = new RowCollection<PageRowViewModel>(session.PageCount, i => new PageRowViewModel(context, i));
        // The old map is detached before its replacement is built.
        Map?.Detach();
        Map = new DocumentMapViewModel(context, MapDensity, NavigateTo);
        // The map works only while it is the visible view.
        Map.SetActive(CurrentList == ListViewKind.Map);
        // These properties are assigned directly, so their changes are raised by hand for the
        // bindings.
        OnPropertyChanged(nameof(Session));
        OnPropertyChanged(nameof(Controller));
        OnPropertyChanged(nameof(Context));
        OnPropertyChanged(nameof(Thumbnails));
        OnPropertyChanged(nameof(Documents));
        OnPropertyChanged(nameof(PageRows));
        OnPropertyChanged(nameof(Map));
        HasPages = session.PageCount > 0;
        // The page details are filled before RecountReview, which may mark the current page
        // reviewed.
        Page.Update(context, Controller.CurrentPage);
        RecountReview();

        // The toolbar and panes follow the session's production mode.
        OnProjectModeAttached();

        // ProjectReplaced is raised before CurrentPageChanged, so listeners see the new project
        // before the page inside it.
        ProjectReplaced?.Invoke(this, EventArgs.Empty);
        CurrentPageChanged?.Invoke(this, EventArgs.Empty);

        // Background text-layer work follows the new session.
        _backgroundOcr.Attach(session, context, Controller.CurrentPage);
        UpdateTextLayerIndicator();

        // Refreshes after the edit and the settings bar run once the new session is fully wired.
        RefreshAfterEdit();
        ScheduleSettingsBarRefresh(immediate: true);
    }

    private void OnControllerPageChanged(object? sender, CurrentPageChangedEventArgs e)
    {
        // Landing on a page marks it reviewed; when that changes the page, the session raises a
        // review change that OnReviewChanged counts.
        Session.MarkReviewed(Controller.CurrentPage);
        Page.Update(Context, Controller.CurrentPage);

        CurrentPageChanged?.Invoke(this, EventArgs.Empty);
        UpdateTextLayerIndicator();

        // Refreshes after a move are batched through the tick, so a run of moves costs one refresh.
        _refreshAfterMove.Schedule();
    }

    /// <summary>
    /// A visit that marks a page reviewed only adds to the count; an actual edit counts as a change
    /// for autosave, schedules the refresh, and recounts the progress.
    /// </summary>
    private void OnReviewChanged(object? sender, ReviewChangedEventArgs e)
    {
        if (!e.IsEdit)
        {
            // A click moved a page from unreviewed to reviewed, so the count only grows.
            _review.NoteReviewed(e.Page);
            UpdateReview();
            return;
        }

        // An edit counts as a change for autosave, like any session change.
        _saveScheduler.NoteChange(Now);
        _refreshAfterEdit.Schedule();
        RecountReview();
    }

    /// <summary>Recounts the review progress from the pages and marks the current page reviewed.</summary>
    private void RecountReview()
    {
        // The count is rebuilt from every page, so edits that change review state in bulk are
        // counted correctly.
        _review.Recount(Session.Pages);

        // Marking the current page raises its own review change, which updates the display;
        // otherwise it is updated here.
        if (!Session.MarkReviewed(Controller.CurrentPage))
        {
            UpdateReview();
        }
    }

    /// <summary>Updates the review blocks, the completion flag and the progress text.</summary>
    private void UpdateReview()
    {
        ReviewProgress progress = _review;
        ReviewBlocks = progress.Blocks();
        IsReviewComplete = progress.IsComplete;
        // Examples: 3 of 10 reviewed reads "3 of 10 reviewed · 7 left"; a one-page project that is
        // done reads "The page is reviewed"; no pages gives an empty text.
        ReviewText = progress.PageCount == 0
            ? ""
            : progress.IsComplete
                ? progress.PageCount == 1 ? "The page is reviewed" : "All " + N(progress.PageCount) + " pages reviewed"
                : $"{N(progress.ReviewedCount)} of {N(progress.PageCount)} reviewed · {N(progress.Remaining)} left";
    }

    private void OnSessionChanged(object? sender, ProjectChangedEventArgs e)
    {
        // The autosave debounce follows the session's own Changed, so every edit path is covered.
        _saveScheduler.NoteChange(Now);
        // Only a settings change (the folder layout is a setting) refreshes the folder column.
        if (e.Kind == ProjectChangeKind.Settings)
        {
            UpdateFolderColumn();
        }

        // Tell thumbnail and rendering caches which page contents changed; a bulk edit clears
        // them instead.
        IReadOnlyList<int> changed = _shadow.Apply(Session.Pages, e);
        // Example: when more pages changed than BulkInvalidateThreshold, both caches are cleared
        // outright instead of one page at a time.
        if (changed.Count > BulkInvalidateThreshold)
        {
            Pdf.Viewer.Clear();
            Pdf.Thumbnails.Clear();
        }
        else if (changed.Count > 0)
        {
            PageImagePipeline<BitmapSource> viewer = Pdf.Viewer;
            PageImagePipeline<BitmapSource> thumbnails = Pdf.Thumbnails;
            foreach (int page in changed)
            {
                PageRecord record = Session.Pages[page];
                // Cache entries are keyed by source file and page within it, not by position in
                // the project.
                viewer.Invalidate(record.SourceId, record.SourcePageIndex);
                thumbnails.Invalidate(record.SourceId, record.SourcePageIndex);
            }
        }

        if (e.Kind is not ProjectChangeKind.Pages) // rows and thumbnails follow page-count changes
        {
            // The sources may have changed; the view rows follow the new page count.
            SessionContext context = Context;
            // The context's source information is invalidated before the rows are resized, so new
            // rows read current sources.
            context.InvalidateSources();
            Thumbnails.Resize(Session.PageCount, i => new ThumbnailItemViewModel(context, i));
            PageRows.Resize(Session.PageCount, i => new PageRowViewModel(context, i));
            HasPages = Session.PageCount > 0;

            // A settings change leaves the review progress as it is.
            if (e.Kind is not ProjectChangeKind.Settings)
            {
                RecountReview();
            }
        }

        // The page details and content listeners are refreshed for every kind of change, content
        // included.
        Page.Update(Context, Controller.CurrentPage);
        PageContentChanged?.Invoke(this, EventArgs.Empty);

        // Background text-layer work is told of the change and the current page, which it uses to
        // choose what to handle next.
        _backgroundOcr.OnSessionChanged(e, Controller.CurrentPage);
        UpdateTextLayerIndicator();
        _refreshAfterEdit.Schedule();
        // Structural changes refresh the settings bar at once; content-only edits wait for the
        // pause.
        ScheduleSettingsBarRefresh(e.Kind != ProjectChangeKind.Pages);
    }

    /// <summary>
    /// Schedules a settings bar refresh: at once when asked, otherwise after a pause that restarts
    /// with each change, so a burst of edits costs one refresh.
    /// </summary>
    private void ScheduleSettingsBarRefresh(bool immediate)
    {
        // A pending delayed refresh is stopped first, so an immediate refresh does not run twice.
        _settingsBarDelay.Stop();
        if (immediate)
        {
            _refreshSettingsBar.Schedule();
            return;
        }

        _settingsBarDelay.Start();
    }

    private void RefreshSettingsBar()
    {
        // A scheduled refresh can arrive after Dispose; it does nothing then.
        if (_disposed)
        {
            return;
        }

        // Stopping the delay here covers both routes, so a refresh that already ran is not
        // repeated when the timer fires.
        _settingsBarDelay.Stop();
        // A hidden bar is cleared instead of updated, so it does not read the session and worker
        // state for nothing.
        if (IsSettingsBarVisible)
        {
            SettingsBar.Update(Session, Workers);
        }
        else
        {
            SettingsBar.Clear();
        }
    }

    #endregion
}
