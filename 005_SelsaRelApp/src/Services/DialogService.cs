/*
 * Opens each of the app's windows and pickers for its caller and turns the user's answer into a
 * return value: null, false or nothing when the window was cancelled, otherwise the entered data.
 * Every window is shown through DialogHost, and results are read from a window only after
 * ShowModal reports acceptance. The export, split-name and project-info windows can open the
 * production or split-name settings windows from inside themselves, through callbacks built here.
 * The service shares one AppSettings instance for remembered state and writes it through
 * SaveSettings when that is set, otherwise straight through AppSettingsStore. A failed write is
 * only logged, and the in-memory value keeps the change.
 */
using System.Windows;
using Microsoft.Win32;
using SelsaRel.App.Dialogs;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Persistence;
using SelsaRel.Pdf;
using SelsaRel.Updates;

namespace SelsaRel.App.Services;

/// <summary>
/// Presents the app's dialogs - as themed, DPI-correct in-app windows, never the OS-drawn
/// <see cref="MessageBox"/>.
/// </summary>
public sealed class DialogService(WorkerPoolService workers = null, AppSettings settings = null) : IDialogService
{
    /// <summary>
    /// Shared by the import picker and the missing-source picker, so both list only PDF files.
    /// </summary>
    private const string PdfFilter = "PDF files (*.pdf)|*.pdf";

    // Without settings of its own, the service uses the worker pool's.
    private readonly AppSettings _settings = settings ?? workers?.Settings;

    /// <summary>
    /// Tells the main window to show a page that the export window asked for.
    /// </summary>
    public Action<int> GoToPage { get; set; }

    /// <summary>
    /// Returns null in three cases: the picker is cancelled, no files are chosen (an empty
    /// preselected list counts), or the options window is cancelled.
    /// </summary>
    public ImportRequest ShowImportDialog(
        Window owner,
        string initialFolder,
        bool defaultBreakAtEachFile,
        IReadOnlyList<string> preselectedFiles = null,
        bool splitName = false)
    {
        // Importing from Explorer passes its own selection straight through: no picker,
        // the options window is the first thing the user sees.
        IReadOnlyList<string> files;
        if (preselectedFiles is not null)
        {
            files = preselectedFiles;
        }
        else
        {
            var picker = new OpenFileDialog { Title = "Import PDFs", Filter = PdfFilter, Multiselect = true, CheckFileExists = true };
            // The folder is used only when it still exists; otherwise the picker opens wherever it
            // would by default.
            if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) picker.InitialDirectory = initialFolder;
            if (!DialogHost.ShowCommon(picker, owner)) return null;
            files = picker.FileNames;
        }

        if (files.Count == 0) return null;

        // The options window starts from the caller's break-at-each-file default and split-name
        // flag, and its view model turns the user's final choices into the request.
        var options = new ImportOptionsWindow(new ImportOptionsViewModel(files, defaultBreakAtEachFile, splitName));
        if (!DialogHost.ShowModal(options, owner, false)) return null;

        return options.ViewModel.ToRequest();
    }

    public int? ShowGoToDialog(Window owner, ProjectSession session, int currentPage)
    {
        var window = new GoToWindow(new GoToViewModel(session, currentPage));
        // Null means the window was cancelled, so a caller can tell "no move" apart from page 0 or
        // the current page.
        return DialogHost.ShowModal(window, owner, false) ? window.ViewModel.TargetPage : null;
    }

    public bool ShowProductionSettings(Window owner, ProjectSession session, ProductionSettingsTab initialTab = ProductionSettingsTab.Numbering, string schemaId = null)
    {
        var window = new ProductionSettingsWindow(session, workers, initialTab, schemaId);
        // Both conditions must hold: a window that closed with acceptance but did not set Applied
        // still reports false.
        return DialogHost.ShowModal(window, owner, false) && window.Applied;
    }

    public void ShowExportDialog(Window owner, ProjectSession session, Func<ProductionExporter> exporterFactory)
    {
        // The export library's options come from the same settings store as the main
        // window's: the “start in the background” default and whether a running export
        // holds the machine awake. A null worker pool (a test host) defaults to on for
        // the setting a user might switch off - but not to backgrounding.
        static bool KeepAwake(WorkerPoolService pool, AppSettings settings) =>
            pool?.KeepAwakeDuringExport ?? settings?.KeepAwakeDuringExport ?? true;

        // Details in the export window can be opened into the settings window, then
        // back out the same way, until a Go button is pressed.
        Func<Window, bool> editDetails = session.Project.Mode == ProjectMode.SplitName
            ? settingsOwner => EditSplitNameExport(settingsOwner, session)
            : settingsOwner => ShowProductionSettings(settingsOwner, session);

        // The first options object sets the window's starting state. The lambda builds a fresh one
        // from the current pool and settings values every time it is invoked, so it reflects any
        // changes made after the window opened instead of that first snapshot. KeepAwake falls
        // back from pool to settings to true: with no pool and a setting of false, the result is
        // false; with neither, it is true.
        var exportWindow = new ExportWindow(
            session,
            exporterFactory,
            editDetails,
            workers,
            new ExportWindowOptions
            {
                StartInBackground = workers?.StartsExportsInBackground ?? false,
                KeepAwake = KeepAwake(workers, _settings),
                DetailsExpanded = _settings?.ExportDetailsExpanded ?? false,
            },
            () => new ExportWindowOptions
            {
                StartInBackground = workers?.StartsExportsInBackground ?? false,
                KeepAwake = KeepAwake(workers, _settings),
                DetailsExpanded = _settings?.ExportDetailsExpanded ?? false,
            });
        // This is the one window here shown with the modal flag set to true. Everything below runs
        // only after it closes.
        DialogHost.ShowModal(exportWindow, owner, true);

        // This runs whether or not an export took place.
        RememberExportDetails(exportWindow.ViewModel.IsDetailsExpanded);

        // The page is forwarded only when the export window asked for one. If no GoToPage handler
        // is attached, the request is dropped.
        if (exportWindow.RequestedPage is { } page) GoToPage?.Invoke(page);
    }

    // Remembered as soon as the window closes, not when an export starts: a user who
    // opens Details, decides not to export and cancels is still up to date next time.
    private void RememberExportDetails(bool expanded)
    {
        // The check skips the file write when there are no settings or the stored value already
        // matches. For example, closing with Details still collapsed when false is stored writes
        // nothing.
        if (_settings is null || _settings.ExportDetailsExpanded == expanded) return;

        _settings.ExportDetailsExpanded = expanded;
        try
        {
            // The in-memory value is already changed before this write. If the write throws, the
            // new state still applies for the rest of the session.
            if (SaveSettings is not null) SaveSettings();
            else AppSettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            AppLog.Warn("The export window's Details state couldn't be saved", ex);
        }
    }
    /// <summary>
    /// Asks the main window to write the settings file. When it isn't set, the settings
    /// are saved directly through the settings store.
    /// </summary>
    public Action SaveSettings { get; set; }

    public void ShowKeyboardMap(Window owner, KeyMap keyMap, bool splitName = false)
    {
        var window = new KeyboardMapWindow(keyMap, splitName);
        // The call ignores the return value, so the method gives the caller nothing back.
        DialogHost.ShowModal(window, owner, modal: false);
    }

    public void ShowCustomizeShortcuts(Window owner, KeyMap keyMap)
    {
        var window = new ShortcutsWindow(keyMap);
        // The call ignores the return value, and no shortcut result comes back to the caller.
        DialogHost.ShowModal(window, owner, modal: false);
    }
    public string ShowPasswordPrompt(Window owner, string fileName, bool previousAttemptFailed = false)
    {
        // The caller sets previousAttemptFailed when it asks again after a wrong password. A null
        // return means the user cancelled.
        var window = new PasswordPromptWindow(fileName, previousAttemptFailed);
        return DialogHost.ShowModal(window, owner, false) ? window.Password : null;
    }
    public string ShowEditNote(Window owner, string currentNote, int pageNumber)
    {
        var window = new EditNoteWindow(currentNote, pageNumber);
        // Null signals cancel. An accepted but emptied note comes back as whatever the window
        // holds, so callers can tell the two apart.
        return DialogHost.ShowModal(window, owner, false) ? window.Note : null;
    }

    /// <summary>
    /// The title entered for a document; null if it was cancelled.
    /// </summary>
    public string ShowEditDocumentTitle(Window owner, string currentTitle, string documentLabel)
    {
        var window = new EditTitleWindow(currentTitle, documentLabel);
        return DialogHost.ShowModal(window, owner, false) ? window.DocumentTitle : null;
    }
    public AutoUnitizeOptions ShowAutoUnitizeOptions(Window owner, string found, Func<AutoUnitizeOptions, string> describe)
    {
        var window = new AutoUnitizeWindow(found, describe);
        // The window receives the describe callback so it can produce a description for each
        // options set the user tries. The chosen options come back only on acceptance.
        return DialogHost.ShowModal(window, owner, false) ? window.Options : null;
    }

    public IReadOnlyList<BookmarkChoice> ShowBookmarkReview(
        Window owner,
        IReadOnlyList<BookmarkReviewFile> files,
        Func<int, int, CancellationToken, Task<System.Windows.Media.ImageSource>> renderPage)
    {
        // The last saved size, so a window the user enlarged opens enlarged.
        Size size = _settings is null ? default : new Size(_settings.BookmarkWindowWidth, _settings.BookmarkWindowHeight);
        // With no settings, the size is default(Size), which is 0 by 0, and the window receives
        // that unchanged.
        var window = new BookmarkReviewWindow(new BookmarkReviewViewModel(files), renderPage, size);
        bool applied = DialogHost.ShowModal(window, owner, false);
        // The size is recorded even when the review was cancelled, so an enlarged window stays
        // enlarged next time.
        RememberBookmarkWindowSize(window.LeftSize);
        return applied ? window.Choices : null;
    }

    // Only a real change is saved, and a failed write is only logged.
    private void RememberBookmarkWindowSize(Size? size)
    {
        // A null measurement leaves the stored size alone.
        if (_settings is null || size is not { } measured) return;
        // An unchanged size skips the write. For example, with 900 by 700 stored and 900 by 700
        // measured, nothing is saved.
        if (_settings.BookmarkWindowWidth == measured.Width && _settings.BookmarkWindowHeight == measured.Height) return;

        _settings.BookmarkWindowWidth = measured.Width;
        _settings.BookmarkWindowHeight = measured.Height;
        try
        {
            // The same save route as the export Details state: the main window's writer if
            // attached, else the store.
            if (SaveSettings is not null) SaveSettings();
            else AppSettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            AppLog.Warn("The Bookmarks window's size couldn't be saved", ex);
        }
    }
    public RecoveryCopyChoice ShowRecoveryCopySettings(Window owner, RecoveryCopyLocation location, string folder, int autosaveSeconds)
    {
        var window = new RecoveryCopyWindow(location, folder, autosaveSeconds);
        // Null means cancelled. The location, folder and autosave interval the caller passed in
        // are only the window's starting values.
        return DialogHost.ShowModal(window, owner, false) ? window.Choice : null;
    }

    // The caller supplies the summary builder and the production-settings editor.
    public void ShowProjectInfo(Window owner, Func<ProjectSummary> build, Func<Window, ProductionSettingsTab, bool> editProductionSettings)
    {
        // Both checks run before any window is built, so a missing callback fails at once instead
        // of later inside the window.
        ArgumentNullException.ThrowIfNull(build);
        ArgumentNullException.ThrowIfNull(editProductionSettings);

        // The summary is built through the callback, and the window can open the production
        // settings editor with a chosen tab.
        DialogHost.ShowModal(new ProjectInfoWindow(new ProjectInfoViewModel(build), editProductionSettings), owner, false);
    }

    public string PromptOpenProject(Window owner, string initialFolder)
    {
        // The filter only lists project files, and CheckFileExists rejects a typed name that does
        // not exist.
        var dialog = new OpenFileDialog { Title = "Open project", Filter = "SelsaRel project (*.unitize)|*.unitize", DefaultExt = ".unitize", CheckFileExists = true };
        if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) dialog.InitialDirectory = initialFolder;
        return DialogHost.ShowCommon(dialog, owner) ? dialog.FileName : null;
    }

    public string PromptSaveProject(Window owner, string initialFolder, string suggestedName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save project",
            Filter = "SelsaRel project (*.unitize)|*.unitize",
            DefaultExt = ".unitize",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = SafeFileName(suggestedName),
        };
        // As with opening, a folder that no longer exists is ignored.
        if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) dialog.InitialDirectory = initialFolder;
        return DialogHost.ShowCommon(dialog, owner) ? dialog.FileName : null;
    }

    public MissingSourceChoice PromptLocateMissingSource(Window owner, SourceFile source, string initialFolder = null, string problem = null)
    {
        // Asked in a themed message window; cancelling the file picker asks again.
        string newline = Environment.NewLine;
        // When a problem is given, it leads the message, followed by a blank line.
        string intro = problem is null ? "" : problem + newline + newline;
        string message = intro +
            "SelsaRel can't find a source PDF used by this project." + newline + newline +
            "File: " + source.FileName + newline +
            "Last known location: " + source.Path + newline +
            $"Pages: {source.PageCount:N0}" + newline + newline +
            "Locate the file to relink it (files moved the same way are then found automatically), skip it for now, or skip every missing file.";
        // In WPF button text, the underscore marks the next letter as the access key. Locate is
        // index 0, and the switch below maps 1 to 3 in this order.
        string[] actions = ["_Locate…", "_Skip", "Skip _all", "_Cancel opening"];

        while (true)
        {
            var warning = new MessageWindow("Source file missing", message, MessageKind.Warning, actions, 0, 1);
            DialogHost.ShowModal(warning, owner, false);
            // Any index other than 1, 2 or 3, including Locate, falls through to the file picker.
            switch (warning.ChoiceIndex)
            {
                case 1:
                    return new MissingSourceChoice(MissingSourceAction.Skip, null);
                case 2:
                    return new MissingSourceChoice(MissingSourceAction.SkipAll, null);
                case 3:
                    return new MissingSourceChoice(MissingSourceAction.CancelOpening, null);
            }

            var picker = new OpenFileDialog { Title = "Locate " + source.FileName, Filter = PdfFilter, FileName = source.FileName, CheckFileExists = true };
            string lastFolder = Path.GetDirectoryName(source.Path);
            // The folder is chosen in this order: the caller's folder if it exists, else the
            // source's last known folder if it exists, else none. For example, with no initial
            // folder and a last known folder that still exists, the picker opens there.
            string folder = !string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)
                ? initialFolder
                : !string.IsNullOrEmpty(lastFolder) && Directory.Exists(lastFolder) ? lastFolder : null;
            if (folder is not null) picker.InitialDirectory = folder;

            // A cancelled picker goes round the loop again and shows the warning once more. The
            // loop only ends through one of the returned choices.
            if (DialogHost.ShowCommon(picker, owner))
                return new MissingSourceChoice(MissingSourceAction.Located, picker.FileName);
        }
    }

    /// <summary>The setup for a project being created; null if the user cancelled.</summary>
    public NewProjectChoice ShowNewProject(Window owner, NewProjectSetup initial)
    {
        var window = new NewProjectWindow(new NewProjectViewModel(initial));
        return DialogHost.ShowModal(window, owner, false) ? window.Choice : null;
    }

    /// <summary>
    /// Export's dialog for split-name mode, writing the edited settings back onto the
    /// running project on OK. Cancel leaves them untouched.
    /// </summary>
    public bool EditSplitNameExport(Window owner, ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        UnitizationProject project = session.Project;
        // The dialog edits a clone, so cancelling leaves the project's export settings as they
        // were.
        ExportSettings edited = ShowSplitNameExport(owner, project.Export.Clone(), SplitNameOutputBasis.Of(project));
        // Even after OK, the result depends on whether Apply reports that the settings were
        // applied to the session.
        return edited is not null && SplitNameExportViewModel.Apply(session, edited);
    }

    /// <summary>
    /// The dialog alone, over the given <paramref name="settings"/>. Null when cancelled;
    /// the caller writes the returned settings wherever they belong.
    /// </summary>
    public ExportSettings ShowSplitNameExport(Window owner, ExportSettings settings, SplitNameOutputBasis basis)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // On acceptance the window's settings are returned. Whether they are a new object or the
        // passed one depends on the window.
        var window = new SplitNameExportWindow(new SplitNameExportViewModel(settings, basis));
        return DialogHost.ShowModal(window, owner, false) ? window.Settings : null;
    }
    public PreferencesChoice ShowPreferences(Window owner, string defaultOutputFolder, Core.Persistence.AppTheme theme, Action<Core.Persistence.AppTheme> previewTheme)
    {
        // Without a current ThemeService, high contrast counts as off.
        var viewModel = new PreferencesViewModel(defaultOutputFolder, theme, previewTheme, ThemeService.Current?.IsHighContrast ?? false);
        var window = new PreferencesWindow(viewModel);
        // The preview callback lets the window try out themes while it is open. The choice is read
        // only on acceptance.
        return DialogHost.ShowModal(window, owner, false) ? viewModel.ToChoice() : null;
    }

    public MessageResult ShowMessage(Window owner, string title, string message, MessageKind kind = MessageKind.Info, MessageButtons buttons = MessageButtons.Ok)
    {
        // Result is returned however the window closed, so closing without a button still yields
        // whatever Result holds.
        var window = new MessageWindow(title, message, kind, buttons, null, null, false);
        DialogHost.ShowModal(window, owner, false);
        return window.Result;
    }

    public bool Confirm(Window owner, string title, string message, string confirmText, string cancelText, MessageKind kind = MessageKind.Question, bool cancelIsDefault = false) =>
        DialogHost.Confirm(owner, title, message, confirmText, cancelText, kind, cancelIsDefault);

    // Closing the window counts as acknowledging a still-locked state, so a user who
    // genuinely has nothing (or tried the key and gave up) isn't asked again.
    public void ShowLicence(Window owner, LicensingService licensing, bool openedLocked, string notice = null)
    {
        ArgumentNullException.ThrowIfNull(licensing);

        var viewModel = new LicenceViewModel(licensing, openedLocked, notice);
        DialogHost.ShowModal(new LicenceWindow(viewModel), owner, modal: false);

        // The state is evaluated after the window closes, so a key entered inside the window
        // counts. Only a state that is still locked marks the lock as acknowledged.
        if (licensing.Evaluate().IsLocked) licensing.LockAcknowledged = true;
    }

    public void ShowAbout(Window owner, AboutContext context)
    {
        var window = new AboutWindow(context);
        DialogHost.ShowModal(window, owner, modal: false);
    }

    public void ShowUpdateAvailable(Window owner, IUpdateService updates, Func<bool> restartNow)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(restartNow);

        var window = new UpdateAvailableWindow(new UpdateAvailableViewModel(updates, restartNow));
        DialogHost.ShowModal(window, owner, modal: false);
    }

    // A notes file that can't be read is logged, and the window opens without notes.
    public void ShowReleaseNotes(Window owner, string updatedTo = null)
    {
        string notes;
        try
        {
            // The notes come from this assembly. Only IO and invalid-operation errors are caught;
            // any other exception still propagates.
            notes = ReleaseNotes.Load(typeof(DialogService).Assembly);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            AppLog.Warn("The release notes couldn't be read", ex);
            notes = null;
        }
        // The window receives null when reading failed.
        DialogHost.ShowModal(new ReleaseNotesWindow(notes, updatedTo), owner, modal: false);
    }

    public void ShowBugReport(Window owner, BugReportService reports)
    {
        ArgumentNullException.ThrowIfNull(reports);

        // Diagnostics are collected against the usable owner before the window exists, while the
        // window itself is still shown over the owner as passed.
        var usableOwner = DialogHost.UsableOwner(owner);
        var viewModel = new BugReportViewModel(reports, reports.CollectDiagnostics(usableOwner));
        DialogHost.ShowModal(new BugReportWindow(viewModel, reports), owner, modal: false);
    }

    private static string SafeFileName(string suggestedName)
    {
        // A null, empty or whitespace name becomes "Untitled".
        string name = string.IsNullOrWhiteSpace(suggestedName) ? "Untitled" : suggestedName.Trim();
        // Each invalid character becomes an underscore. On Windows, "  Case: A/B " becomes "Case_
        // A_B".
        foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        return name;
    }
}
