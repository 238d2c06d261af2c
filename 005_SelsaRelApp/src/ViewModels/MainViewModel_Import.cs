/*
 * Manages the main window's Split & Name work, where recovery copies go and are deleted, the
 * version and licence actions, and the page's text-layer indicator. Recovery-copy deletes are
 * started without awaiting and all end in FinishRecoveryDeleteAsync, which logs failures and
 * updates Recovery only while the same session is still open. An import opens every file under
 * consecutive source ids, gathers their bookmarks into one list, and may offer a review dialog
 * whose cancellation closes everything again. Only then are the sources added and the planned
 * split applied as one labelled step. The name box is always closed before a name is applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Dialogs;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Persistence;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

// The Split & Name project type: importing files, reviewing bookmarks, splitting before
// bookmarks and naming the new documents in the name box.
public sealed partial class MainViewModel
{
    // --- recovery copies ---------------------------------------------------------------------

    private RecoveryCopyPlan? RecoveryPlanFor(string? projectPath) =>
        Recovery.Plan(projectPath, UntitledAutosavePath,
            projectPath != null ? _projectFileStamp : null);

    /// <summary>
    /// Searches the caller's folders together with the folders RecoveryCopies.FoldersOf takes from
    /// the settings AppSettingsStore.TryReadCurrent returns at this moment.
    /// </summary>
    private static RecoveryCopySearch FindRecoveryCopies(string projectPath,
        IReadOnlyList<string> folders) =>
        RecoveryCopies.Find(projectPath,
            folders.Concat(RecoveryCopies.FoldersOf(AppSettingsStore.TryReadCurrent())));

    /// <summary>
    /// A saved project has its local copy paths from RecoveryCopies. An untitled project has
    /// exactly one, UntitledAutosavePath.
    /// </summary>
    private IReadOnlyList<string> LocalRecoveryCopiesOf(string? projectPath)
    {
        if (projectPath != null)
            return RecoveryCopies.LocalPathsFor(projectPath);
        return [UntitledAutosavePath];
    }

    /// <summary>
    /// Every path here is deleted as remote. afterSave becomes forgetOnFailure, so after a save a
    /// failed delete is still dropped from Recovery's list.
    /// </summary>
    private void QueueRemoteRecoveryDeletes(IEnumerable<string> paths, ProjectSession session,
        long revision, bool afterSave)
    {
        // Each delete runs on its own and is not awaited. Logging and bookkeeping happen in
        // FinishRecoveryDeleteAsync.
        foreach (var path in paths)
            _ = FinishRecoveryDeleteAsync(path,
                _writes.DeleteRecoveryAsync(path, session, revision, true), session, afterSave);
    }

    /// <summary>
    /// Awaits the delete, logs a failure, then decides whether Recovery may forget the path.
    /// </summary>
    private async Task FinishRecoveryDeleteAsync(string path, Task<ProjectWriteResult> delete,
        ProjectSession? session, bool forgetOnFailure = false)
    {
        var result = await delete;
        if (result.Outcome == ProjectWriteOutcome.Failed)
            AppLog.Warn("Deleting the recovery copy " + path + " failed", result.Error);
        // Forgotten on success, or on failure when forgetOnFailure is set, but only if the session
        // passed in is still the current one. A null session, as DeleteFoundRecoveryCopies passes,
        // never updates Recovery. A session replaced during the await doesn't either.
        if ((result.Outcome == ProjectWriteOutcome.Written
                || (forgetOnFailure && result.Outcome == ProjectWriteOutcome.Failed))
            && session != null && session == Session)
            Recovery.NoteGone(path);
    }

    /// <summary>
    /// Deletes copies found for a project with no session attached, passing long.MaxValue as the
    /// revision.
    /// </summary>
    private void DeleteFoundRecoveryCopies(IEnumerable<RecoveryCopy> copies, string projectPath)
    {
        var local = RecoveryCopies.LocalPathsFor(projectPath);
        foreach (var copy in copies)
        {
            // A copy counts as remote when its path isn't among the project's local paths. The
            // comparison ignores case, as Windows paths do.
            var remote = !local.Contains(copy.Path, StringComparer.OrdinalIgnoreCase);
            _ = FinishRecoveryDeleteAsync(copy.Path,
                _writes.DeleteRecoveryAsync(copy.Path, null, long.MaxValue, remote), null);
        }
    }

    /// <summary>
    /// Deletes copies the current session has replaced. forgetOnFailure is true, so Recovery stops
    /// tracking them even when a delete fails.
    /// </summary>
    private void DeleteSupersededRecoveryCopies(ProjectSession session,
        IReadOnlyList<string> superseded, long revision)
    {
        // With nothing superseded, the local paths aren't even looked up.
        if (superseded.Count == 0)
            return;
        var local = LocalRecoveryCopiesOf(session.FilePath);
        foreach (var path in superseded)
        {
            var remote = !local.Contains(path, StringComparer.OrdinalIgnoreCase);
            _ = FinishRecoveryDeleteAsync(path,
                _writes.DeleteRecoveryAsync(path, session, revision, remote), session,
                forgetOnFailure: true);
        }
    }

    /// <summary>
    /// Runs when a recovery copy had to be written somewhere other than its planned target.
    /// </summary>
    private void NoteRecoveryRedirected(RecoveryCopyTarget target, string written, Exception cause)
    {
        // For NextToProject the message names the project's folder in words. Otherwise it names
        // the target's directory, or the whole target path when it has no directory.
        var place = Settings.RecoveryCopyLocation == RecoveryCopyLocation.NextToProject
            ? "the project's folder"
            : Path.GetDirectoryName(target.Path) ?? target.Path;
        var reason = ProjectWriteResult.ReasonFor(cause);
        // The minutes are shown with the "0" format, so 1.75 would read "2".
        var minutes = RecoveryCopyPolicy.RetryAfter.TotalMinutes;
        AppLog.Warn($"The recovery copy couldn't be written to {target.Path}; it was written to "
            + $"{written} instead (the chosen place is tried again in {minutes:0} min)", cause);
        // The log entry is written on every redirect. The status warning is shown only if this
        // note isn't already the one on display, so repeated redirects don't re-raise it.
        if (StatusWarningNote == RecoveryRedirectedNote)
            return;
        ShowStatusWarning(
            $"Recovery copy saved in your Windows profile: {place} can't be written ({reason}).",
            RecoveryRedirectedNote,
            $"Recovery copy saved in your Windows profile ({written}): {place} can't be written "
            + $"({reason}). SelsaRel tries it again every {minutes:0} minutes; "
            + "File › Recovery copy… changes where copies go.");
    }

    /// <summary>
    /// Runs when an existing recovery copy was left untouched and this session's copies went to
    /// written instead.
    /// </summary>
    private void NoteRecoveryCopyHeldBack(RecoveryCopyInTheWayException inTheWay, string written)
    {
        var folder = Path.GetDirectoryName(inTheWay.CopyPath) ?? inTheWay.CopyPath;
        // The " from …" part is empty when the copy has no write time. Otherwise it is the local
        // time in the short "g" date-and-time format.
        var from = inTheWay.WrittenUtc is { } utc ? $" from {utc.ToLocalTime():g}" : "";
        AppLog.Warn($"A recovery copy of {Session.FilePath}{from} is at {inTheWay.CopyPath}; "
            + "its folder didn't answer when the project opened, so it wasn't offered. "
            + $"It was left in place; this session's copies go to {written}", null);
        ShowStatusWarning(
            $"A recovery copy of {ProjectName}{from} is in {folder} and wasn't offered: close "
            + $"{ProjectName} without saving and open it again to recover it.",
            RecoveryNotOfferedNote,
            $"A recovery copy of {ProjectName}{from} is in {folder} ({inTheWay.CopyPath}). "
            + "The folder didn't answer when the project opened, so it wasn't offered. "
            + "It is left as it is; this session's recovery copies go to your Windows profile. "
            + $"To recover it, close {ProjectName} without saving (your changes since then are "
            + "lost) and open it again.");
    }

    /// <summary>
    /// A null choice means the dialog was cancelled.
    /// </summary>
    private void EditRecoveryCopySettings()
    {
        var choice = Dialogs.ShowRecoveryCopySettings(Owner, Settings.RecoveryCopyLocation,
            Settings.RecoveryCopyFolder, Settings.AutosaveSeconds);
        if (choice == null)
            return;
        // A chosen folder option without a folder falls back to the Windows profile.
        var location = choice.Location == RecoveryCopyLocation.Folder && choice.Folder == null
            ? RecoveryCopyLocation.Reserve
            : choice.Location;
        // The folder history is updated only when SameFolder says the folder really changed.
        // Picking the same location and folder again returns without saving anything.
        var previousFolder = Settings.RecoveryCopyFolder;
        var folderChanged = !RecoveryCopies.SameFolder(previousFolder, choice.Folder);
        if (location == Settings.RecoveryCopyLocation && !folderChanged)
            return;

        // The current target is read before the settings change, so it can be compared with the
        // target afterwards.
        var before = RecoveryPlanFor(Session.FilePath)?.Target.Path;
        Settings.RecoveryCopyLocation = location;
        Settings.RecoveryCopyFolder = choice.Folder;
        if (folderChanged)
            Settings.RecoveryCopyFolderHistory = RecoveryCopies.RememberFolder(
                Settings.RecoveryCopyFolderHistory, previousFolder, choice.Folder);
        _recoveryChoiceChangedHere = true;
        // Settings are saved and saving is reconfigured before Recovery hears of the change. The
        // target read afterwards therefore reflects the new choice.
        SaveSettings();
        ConfigureSaving();
        Recovery.SettingsChanged();
        ClearStatusWarning(RecoveryRedirectedNote);
        ClearStatusWarning(AutosaveFailedNote);
        var after = RecoveryPlanFor(Session.FilePath)?.Target.Path;
        // A new copy is requested only when there is a target now and it differs from the old one,
        // or there was none before. A plan with no target requests nothing.
        if (after != null && (before == null || !SamePath(before, after)))
            _saveScheduler.RequestRecoveryCopy();
        AppLog.Info($"Recovery copy location: {location}"
            + (choice.Folder != null ? " (folder " + choice.Folder + ")" : ""));

        // This hint is added only when copies are on and the timed interval is zero or less.
        var timedOff = location != RecoveryCopyLocation.Off && Settings.AutosaveSeconds <= 0
            ? " The timed copy is off (\"AutosaveSeconds\": 0 in settings.json): one is written "
                + "only when SelsaRel crashes or Windows ends the session."
            : null;
        // The default branch covers Profile and any other value.
        switch (location)
        {
            case RecoveryCopyLocation.Off:
                ShowStatus("The recovery copy is off: a crash loses unsaved work.",
                    "The recovery copy is off: a crash loses unsaved work, and when Windows "
                    + "restarts or signs out with unsaved changes SelsaRel asks it to wait so you "
                    + "can save. Copies already written stay until their project is saved or "
                    + "closed without saving.");
                return;
            case RecoveryCopyLocation.NextToProject:
                ShowStatus("Recovery copies now go next to the project file." + timedOff);
                return;
            case RecoveryCopyLocation.Folder:
                ShowStatus("Recovery copies now go to " + Settings.RecoveryCopyFolder + "."
                    + timedOff);
                return;
            default:
                ShowStatus("Recovery copies now go to your Windows profile "
                    + "(%LOCALAPPDATA%\\SelsaRel\\recovery)." + timedOff,
                    RecoveryCopies.ProfileFolder);
                return;
        }
    }

    // --- project mode ------------------------------------------------------------------------

    public bool IsSplitName => Session?.Project.Mode == ProjectMode.SplitName;

    /// <summary>
    /// Empty for production projects.
    /// </summary>
    public string ModeTitle => IsSplitName ? "Split & Name" : "";

    /// <summary>
    /// Also true when no session is loaded, since IsSplitName is then false.
    /// </summary>
    public bool IsProductionProject => !IsSplitName;

    public bool IsMapAvailable => !IsSplitName;

    public string ProductionSettingsHeader =>
        IsSplitName ? "_Export settings…" : "_Numbering & production settings…";

    public string ExportHeader => IsSplitName ? "_Export…" : "_Export production…";

    public string DocumentTitleHeader => IsSplitName ? "Document _name…" : "Document _title…";

    /// <summary>
    /// Set only by UpdateFolderColumn. SetProperty raises a change only when the value differs.
    /// </summary>
    public bool ShowsFolderColumn
    {
        get => _showsFolderColumn;
        private set => SetProperty(ref _showsFolderColumn, value);
    }

    /// <summary>
    /// The toolkit generates NewSplitNameProjectCommand from this method.
    /// </summary>
    [RelayCommand]
    private void NewSplitNameProject() => RunAsync(() => NewProjectAsync(ProjectMode.SplitName));

    /// <summary>
    /// Called once a project with its mode is attached. Any open name box is closed first.
    /// </summary>
    private void OnProjectModeAttached()
    {
        NameBox.Close();
        // The Map list isn't available in Split & Name, so a Map view falls back to Documents.
        if (IsSplitName && CurrentList == ListViewKind.Map)
            CurrentList = ListViewKind.Documents;
        // These properties are computed from the session, so each one is raised by hand.
        OnPropertyChanged(nameof(IsSplitName));
        OnPropertyChanged(nameof(IsProductionProject));
        OnPropertyChanged(nameof(ModeTitle));
        OnPropertyChanged(nameof(IsMapAvailable));
        OnPropertyChanged(nameof(ProductionSettingsHeader));
        OnPropertyChanged(nameof(ExportHeader));
        OnPropertyChanged(nameof(DocumentTitleHeader));
        StartKeyboard.IsSplitName = IsSplitName;
        Tooltips.IsSplitName = IsSplitName;
        UpdateFolderColumn();
    }

    private void UpdateFolderColumn()
    {
        // False whenever the Split & Name export settings are null or use another layout.
        ShowsFolderColumn = IsSplitName
            && Session.Project.Export.SplitName?.Layout == SplitNameLayout.FolderPerSource;
    }

    // --- import ------------------------------------------------------------------------------

    private async Task ImportSplitNameAsync(ImportRequest request)
    {
        // The session is captured once, so the whole import adds to the project that was open when
        // it started.
        var session = Session;
        var problems = new List<string>();
        var opened = new List<OpenedImport>();
        // Ids are handed out as firstId plus the number opened so far. A skipped file leaves no
        // gap: with firstId 7, if the first file fails, the second gets 7.
        var firstId = session.Project.NextSourceId();
        using var cancellation = new CancellationTokenSource();
        using (BeginBusy("Reading…", cancellation))
        {
            for (var i = 0; i < request.Files.Count; i++)
            {
                // Cancellation is checked before each file. With 5 files, a cancel seen at i = 2
                // reports 3 files not imported.
                if (cancellation.IsCancellationRequested)
                {
                    problems.Add("Import cancelled: "
                        + N(request.Files.Count - i) + " file(s) were not imported.");
                    break;
                }

                var file = request.Files[i];
                BusyText = $"Reading {N(i + 1)} of {N(request.Files.Count)}: "
                    + Path.GetFileName(file) + "   (Esc cancels)";
                var sourceId = firstId + opened.Count;
                var result = await OpenSourceAsync(sourceId, file, problems, true);
                // When the result can't be deconstructed, the file is skipped without closing
                // anything here.
                if (result is not var (pageCount, bookmarks))
                    continue;
                // An opened file with no pages is reported and its source closed, so its id is
                // reused by the next file.
                if (pageCount == 0)
                {
                    problems.Add(Path.GetFileName(file) + ": the PDF has no pages.");
                    await CloseSourceAsync(sourceId);
                    continue;
                }
                opened.Add(new OpenedImport(sourceId, file, pageCount, bookmarks));
            }
        }

        // If no file was usable, the only outcome is the problems list, if any.
        if (opened.Count == 0)
        {
            if (problems.Count > 0)
                ShowWarning("Import finished with problems", Summarize(problems));
            return;
        }

        // The project's own bookmarks: one stream across the files.
        var importBookmarks = new List<ImportBookmark>();
        // Each bookmark keeps its position in its own file's list as its index.
        var review = new List<BookmarkReviewFile>(opened.Count);
        var any = false;
        foreach (var file in opened)
        {
            var rows = file.Bookmarks
                .Select((b, index) => new ImportBookmark(file.SourceId, index, b.Title, b.Level,
                    b.PageIndex))
                .ToList();
            importBookmarks.AddRange(rows);
            review.Add(new BookmarkReviewFile(file.SourceId, Path.GetFileName(file.Path),
                file.PageCount, rows));
            // Review is offered only if some bookmark points to a page inside its file. Pages of
            // −1, or equal to the page count or beyond, don't count.
            any |= rows.Any(b => b.SourcePageIndex >= 0 && b.SourcePageIndex < file.PageCount);
        }

        IReadOnlyList<BookmarkChoice> choices = System.Array.Empty<BookmarkChoice>();
        if (any)
        {
            // Records every page rendered while browsing so a cancelled review can drop exactly
            // those from the cache.
            var rendered = new HashSet<(int, int)>();
            var picked = Dialogs.ShowBookmarkReview(Owner, review,
                (sourceId, pageIndex, token) => RenderBookmarkPageAsync(sourceId, pageIndex,
                    rendered, token));
            if (picked == null)
            {
                // Cancelling the review rolls the import back; the pages rendered while browsing
                // already sit in the cache, so drop them — files that never made it into the
                // project must leave nothing behind.
                foreach (var (sourceId, pageIndex) in rendered)
                    Pdf.Thumbnails.Invalidate(sourceId, pageIndex);
                using (BeginBusy("Cancelling the import…"))
                    foreach (var file in opened)
                        await CloseSourceAsync(file.SourceId);
                ShowStatus("Import cancelled: nothing was added.");
                if (problems.Count > 0)
                    ShowWarning("Import finished with problems", Summarize(problems));
                return;
            }
            choices = picked;
        }

        // The project's page count before adding is the index of the first imported page.
        var firstNewPage = session.PageCount;
        var totalPages = 0;
        var sourceIds = new List<int>(opened.Count);
        // Sources are added in opening order with their size and write time, marked removable,
        // under the request's custodian.
        foreach (var file in opened)
        {
            var (size, written) = ReadFileStamp(file.Path);
            var source = session.AddSource(file.Path, file.PageCount, size, written,
                request.Custodian, breakAtFirstPage: true);
            sourceIds.Add(source.Id);
            totalPages += file.PageCount;
        }

        // The plan, built from the sources, bookmarks and choices, is applied as one step. Its
        // label says whether bookmarks drove the split.
        var states = SplitPlanner.Plan(session.Project, sourceIds, importBookmarks, choices);
        session.ApplyStates(states, any ? "Split on bookmarks" : "Name the new documents");
        Controller.GoTo(firstNewPage);
        // Documents starting at or after the first imported page are counted as new.
        var newDocuments = session.Index.Documents.Count(d => d.FirstPage >= firstNewPage);
        AppLog.Info($"Split & Name import: {opened.Count} file(s), {totalPages} pages, "
            + $"{newDocuments} documents" + (any
                ? $", {choices.Count(c => c.Split)} bookmark(s) split on"
                : ""));
        var undo = Shortcuts["Undo"];
        // The undo hint appears only for a bookmark import when an Undo shortcut is bound.
        ShowStatus($"Imported {N(opened.Count)} file(s), {Pages(totalPages)}: "
            + $"{N(newDocuments)} {(newDocuments == 1 ? "document" : "documents")}"
            + (any && undo.Length > 0 ? " · " + undo + " takes back the split" : "") + ".");
        if (problems.Count > 0)
            ShowWarning("Import finished with problems", Summarize(problems));
    }

    private async Task<ImageSource?> RenderBookmarkPageAsync(int sourceId, int pageIndex,
        HashSet<(int, int)> rendered, CancellationToken cancellationToken)
    {
        // The Pdf instance is read once, so the request and the cache lookup use the same one.
        var pdf = Pdf;
        var request = pdf.ThumbnailRequest(new PageRecord
        {
            SourceId = sourceId,
            SourcePageIndex = pageIndex,
        });
        // The page is recorded before rendering starts, so even a cancelled render is invalidated
        // on rollback.
        rendered.Add((sourceId, pageIndex));
        return await pdf.Thumbnails.GetAsync(request, RenderPriority.Low,
            cancellationToken);
    }

    // --- name box ----------------------------------------------------------------------------

    private void OpenNameBoxForBreak(int page)
    {
        var index = Session.Index;
        var doc = index.DocumentOfPage(page);
        if (doc < 0 || index.Documents[doc].FirstPage != page)
            return;
        OpenNameBox(doc, afterBreak: true);
    }

    // Edit the name of the document at the cursor.
    private void EditDocumentName()
    {
        // A negative page means there is no cursor.
        if (CurrentPage < 0)
            return;
        var doc = CurrentDocument;
        if (doc < 0 || doc >= Session.Index.Documents.Count)
        {
            ShowStatus("No document starts at or before this page, so there is nothing to name.");
            return;
        }
        OpenNameBox(doc, afterBreak: false);
    }

    /// <summary>
    /// The suggestion comes from the project, index and existing names. The box shows the
    /// document's one-based number.
    /// </summary>
    private void OpenNameBox(int doc, bool afterBreak)
    {
        var session = Session;
        var first = session.Index.Documents[doc].FirstPage;
        var suggestion = SplitNaming.Suggest(
            session.Project, session.Index, session.DocumentNames, doc);
        NameBox.Open(first, N(doc + 1), suggestion.Name, suggestion.HadName, afterBreak,
            suggestion.Candidates);
    }

    // Enter, or leaving the box: apply the name (empty = unnamed).
    public void CommitDocumentName()
    {
        // The page and break flag are read before closing, since closing the box clears what they
        // came from.
        var box = NameBox;
        if (!box.IsOpen)
            return;
        var page = box.PageIndex;
        var afterBreak = box.AfterBreak;
        var name = box.NameToKeep();
        box.Close();          // closed BEFORE applying: ApplyStates moves the cursor
        // A null name means nothing to keep. The uint cast rejects negative and too-large pages in
        // one test, because −1 becomes 4294967295.
        if (name == null || (uint)page >= (uint)Session.PageCount)
            return;
        // An empty name is stored as null, so the document is named after its file.
        var text = name.Length == 0 ? null : name;
        if (afterBreak)
            Session.NameLatestBreak(page, text);
        else
            Session.SetTitle(page, text);
        // The document is looked up after the change, since applying it can shift the index.
        var doc = Session.Index.DocumentOfPage(page);
        var number = N(doc + 1);
        // The status prefers the name Context reports for the document and falls back to the typed
        // text.
        ShowStatus(text == null
            ? "Doc #" + number + " is named after its file."
            : $"Doc #{number}: “{Context.NameOf(doc)?.Name ?? text}”");
    }

    // Esc: close without applying the name.
    public void CancelDocumentName() => NameBox.Close();

    // Export settings for Split & Name (Split & Name › Export settings…).
    private bool EditSplitNameExportSettings(Window? owner = null)
    {
        // Returns true only when the dialog applied a change.
        if (IsBusy || !IsSplitName)
            return false;
        if (!Dialogs.EditSplitNameExport(owner ?? Owner, Session))
            return false;
        // The layout changes the folder column; a new prefix changes the names in the rows —
        // one delayed refresh covers both.
        Context.InvalidateSources();
        // The page view is updated at once for the current page.
        Page.Update(Context, Controller.CurrentPage);
        _refreshAfterEdit.Schedule();
        return true;
    }

    // --- status-line actions -----------------------------------------------------------------

    public LicensingService Licensing { get; }
    public BugReportService BugReports { get; }

    /// <summary>
    /// Compact form, also used in the start footer.
    /// </summary>
    public string VersionText => Licensing.Version.Version;

    public string VersionDisplay => Licensing.Version.Display;
    public string VersionTooltip => Licensing.Version.Display + Environment.NewLine + "Click to copy";

    // --- About -------------------------------------------------------------------------------

    public string StartFooterText => "SelsaRel " + Licensing.Version.Version;

    // The "components" part of About and the Bug report — PDF engine, worker processes, app
    // data folder. Rebuilt each time, so a worker that is (re)starting shows its current state.
    public string ComponentsText =>
        "PDF engine: PDFium (BSD-3-Clause / Apache-2.0), packaged by bblanchon.PDFium (MIT).\n"
        + "OCR engine: Tesseract with Leptonica (Apache-2.0 / BSD-2-Clause) and the "
        + "tessdata_best models (Apache-2.0).\n"
        + "Worker processes: " + Workers.StatusText + "\n"
        + "Font: IBM Plex Mono, © IBM Corp. (SIL Open Font License 1.1).\n"
        + "MVVM: CommunityToolkit.Mvvm (MIT). Full license texts: the licenses folder "
        + "next to SelsaRel.exe.\n\n"
        + "Logs (including worker-failures.jsonl): " + AppLog.LogFolder + "\n"
        + "OCR languages you add: " + WorkerPoolService.UserLanguagesFolder;

    /// <summary>
    /// Opens the licence over the main window.
    /// </summary>
    [RelayCommand]
    private void OpenLicence() => ShowLicenceFrom(Owner);

    [RelayCommand]
    private void ShowReleaseNotes() => Dialogs.ShowReleaseNotes(Owner, updatedTo: null);

    [RelayCommand]
    private void CopyVersionInfo()
    {
        // If collecting diagnostics throws, the text falls back to the product name and display
        // version.
        string text;
        try
        {
            text = BugReports.CollectDiagnostics(Owner).ToVersionInfo();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Reading the version info failed", ex);
            text = "SelsaRel " + Licensing.Version.Display + Environment.NewLine;
        }

        try
        {
            System.Windows.Clipboard.SetText(text);
            ShowStatus("Version info copied");
        }
        // The clipboard can be held by another application for a moment; one message, no crash.
        catch (System.Runtime.InteropServices.ExternalException)
        {
            ShowStatus("The clipboard is busy. Try again in a moment.");
        }
    }

    [RelayCommand]
    private void ReportBug() => Dialogs.ShowBugReport(Owner, BugReports);

    /// <summary>
    /// Each callback receives the About window, so the dialogs it opens belong to that window.
    /// </summary>
    [RelayCommand]
    private void About() => Dialogs.ShowAbout(Owner,
        new AboutContext(Licensing, ComponentsText,
            window => BugReports.CollectDiagnostics(window),
            ShowLicenceFrom,
            window => Dialogs.ShowReleaseNotes(window, null),
            window => Dialogs.ShowBugReport(window, BugReports)));

    // Right after an automatic update has been applied: the release notes open by themselves,
    // and the version is remembered as seen.
    private void ShowReleaseNotesAfterUpdate()
    {
        // The version is marked as seen and saved before the notes are shown.
        var version = Licensing.Version.Version;
        Settings.LastSeenVersion = version;
        SaveSettings();
        Dialogs.ShowReleaseNotes(Owner, version);
    }

    private void ShowLicenceFrom(Window? owner)
    {
        // The lock state is passed so the licence dialog can match it.
        Dialogs.ShowLicence(owner, Licensing, Licensing.IsLocked);
    }

    // --- text layer --------------------------------------------------------------------------

    private DispatcherTimer CreateTextLayerTimer(Dispatcher dispatcher)
    {
        // Background priority lets input and rendering run before the tick.
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TextLayerDelay,
        };
        // The timer stops in its own tick, so each Start fires the refresh at most once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _ = RefreshTextLayerAsync();
        };
        return timer;
    }

    private void StartWorkerProbe()
    {
        // ApplicationIdle defers the probe until the dispatcher has no higher-priority work left.
        _dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
            () => Workers.ProbeAsync());
    }

    /// <summary>
    /// Each call stops the pending delay and any running count, so rapid page changes leave only
    /// the last page's refresh pending.
    /// </summary>
    private void UpdateTextLayerIndicator()
    {
        _textLayerDelay.Stop();
        CancelTextLayerCount();
        _indicatorAwaitingOcr = null;
        // A disposed model, or a cursor with no readable page, just clears the indicator.
        if (_disposed || CurrentReadablePage() is not { } key)
        {
            Page.ClearTextLayer();
            return;
        }
        // Characters already known are shown at once. If ShowTextLayer returns false, no delayed
        // refresh is scheduled.
        if (Pdf.TryGetTextLayerChars(key.SourceId, key.SourcePageIndex, out var chars))
        {
            if (!ShowTextLayer(key, chars, cached: null))
                return;
        }
        else
        {
            Page.ClearTextLayer();
        }
        // RefreshTextLayerAsync runs once TextLayerDelay has passed without another call.
        _textLayerDelay.Start();
    }
}
