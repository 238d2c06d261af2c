/*
 * The dialogs the main view model opens, as an interface over DialogService, so the view model
 * holds no window code of its own. Every member reads as DialogService documents it: null, false
 * or nothing when the user cancelled, otherwise what was entered.
 */
using System.Windows;
using SelsaRel.App.Dialogs;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Persistence;
using SelsaRel.Pdf;
using SelsaRel.Updates;

namespace SelsaRel.App.Services;

/// <summary>Opens the app's dialogs for the main view model; see <see cref="DialogService"/>.</summary>
public interface IDialogService
{
    /// <summary>Tells the main window to show a page that a dialog asked for.</summary>
    Action<int>? GoToPage { get; set; }

    /// <summary>Writes the settings file through the main window; null to save through the settings store.</summary>
    Action? SaveSettings { get; set; }

    ImportRequest? ShowImportDialog(Window owner, string initialFolder, bool defaultBreakAtEachFile, IReadOnlyList<string>? preselectedFiles = null, bool splitName = false);

    int? ShowGoToDialog(Window owner, ProjectSession session, int currentPage);

    bool ShowProductionSettings(Window owner, ProjectSession session, ProductionSettingsTab initialTab = ProductionSettingsTab.Numbering, string? schemaId = null);

    void ShowExportDialog(Window owner, ProjectSession session, Func<ProductionExporter> exporterFactory);

    void ShowKeyboardMap(Window owner, KeyMap keyMap, bool splitName = false);

    void ShowCustomizeShortcuts(Window owner, KeyMap keyMap);

    string? ShowPasswordPrompt(Window owner, string fileName, bool previousAttemptFailed = false);

    string? ShowEditNote(Window owner, string currentNote, int pageNumber);

    string? ShowEditDocumentTitle(Window owner, string currentTitle, string documentLabel);

    AutoUnitizeOptions? ShowAutoUnitizeOptions(Window owner, string found, Func<AutoUnitizeOptions, string> describe);

    IReadOnlyList<BookmarkChoice>? ShowBookmarkReview(Window owner, IReadOnlyList<BookmarkReviewFile> files, Func<int, int, CancellationToken, Task<System.Windows.Media.ImageSource>> renderPage);

    RecoveryCopyChoice? ShowRecoveryCopySettings(Window owner, RecoveryCopyLocation location, string folder, int autosaveSeconds);

    void ShowProjectInfo(Window owner, Func<ProjectSummary> build, Func<Window, ProductionSettingsTab, bool> editProductionSettings);

    string? PromptOpenProject(Window owner, string initialFolder);

    string? PromptSaveProject(Window owner, string initialFolder, string suggestedName);

    MissingSourceChoice PromptLocateMissingSource(Window owner, SourceFile source, string? initialFolder = null, string? problem = null);

    NewProjectChoice? ShowNewProject(Window owner, NewProjectSetup initial);

    bool EditSplitNameExport(Window owner, ProjectSession session);

    ExportSettings? ShowSplitNameExport(Window owner, ExportSettings settings, SplitNameOutputBasis basis);

    PreferencesChoice? ShowPreferences(Window owner, string defaultOutputFolder, AppTheme theme, Action<AppTheme> previewTheme);

    MessageResult ShowMessage(Window owner, string title, string message, MessageKind kind = MessageKind.Info, MessageButtons buttons = MessageButtons.Ok);

    bool Confirm(Window owner, string title, string message, string confirmText, string cancelText, MessageKind kind = MessageKind.Question, bool cancelIsDefault = false);

    void ShowLicence(Window owner, LicensingService licensing, bool openedLocked, string? notice = null);

    void ShowAbout(Window owner, AboutContext context);

    void ShowUpdateAvailable(Window owner, IUpdateService updates, Func<bool> restartNow);

    void ShowReleaseNotes(Window owner, string? updatedTo = null);

    void ShowBugReport(Window owner, BugReportService reports);
}
