/*
 * Keeps the main window's view in step with the open project session. It refreshes rows, status
 * and title after edits and page moves, and runs the small dialogs for going to a page, notes,
 * titles, export and production settings. It also tracks a nested busy state and decides when
 * unsaved work may be dropped at close, exit or Windows session end. It opens projects under a
 * file lock, saves them, and imports PDFs. Several fields are shared across these paths:
 * _busyDepth, _pendingDiscard, _projectLock and _lastEmergencySaveUtc. Opening a project follows a
 * fixed order: read the file, confirm the discard, settle recovery copies, finish pending writes,
 * release the old lock, load, and only then keep the new lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Persistence;
using SelsaRel.Core.Unitization;
using SelsaRel.Licensing;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    #region Refreshing the display

    /// <summary>
    /// Rebuilds everything derived from the session after an edit: document rows, the map, realized
    /// thumbnails and rows, title, counts, undo/redo headers and the Run commands. It ends with the
    /// move refresh, so the status bar follows too. It returns at once once the view model is
    /// disposed.
    /// </summary>
    private void RefreshAfterEdit()
    {
        if (_disposed)
        {
            return;
        }
        var context = Context;
        // Makes the Documents list as long as the index's document count, building any row it
        // needs from the captured context and the row's position.
        Documents.Resize(Session.Index.Documents.Count, i => new DocumentRowViewModel(context, i));
        Map.OnEdited();
        // Each realized set is copied with ToArray first, so the loop runs over a snapshot even if
        // a Refresh changes the set.
        foreach (var item in context.RealizedThumbnails.ToArray()) item.Refresh();
        foreach (var row in context.RealizedDocuments.ToArray()) row.Refresh();
        foreach (var row in context.RealizedPages.ToArray()) row.Refresh();
        UpdateTitle();
        UpdateCounts();
        var undo = Session.UndoDescription;
        // The underscore marks the WPF access key; with a description such as "Delete page" the
        // header reads "_Undo Delete page", and with none it is plain "_Undo".
        UndoHeader = undo is null ? "_Undo" : "_Undo " + undo;
        var redo = Session.RedoDescription;
        RedoHeader = redo is null ? "_Redo" : "_Redo " + redo;
        // An edit can change whether running applies, so both Run commands re-evaluate CanExecute.
        RunCommand.NotifyCanExecuteChanged();
        RunButtonCommand.NotifyCanExecuteChanged();
        RefreshAfterMove();
    }

    /// <summary>
    /// Copies the current page's position, id, document and source text into the status bar, then
    /// raises SelectionSyncRequested so listeners can line up their selection with the page. An
    /// excluded page shows "(excluded)" instead of its id.
    /// </summary>
    private void RefreshAfterMove()
    {
        if (_disposed)
        {
            return;
        }
        StatusPage = Page.PositionText;
        StatusPageId = Page.IsExcluded ? "(excluded)" : Page.PageId;
        StatusDocument = Page.DocumentText;
        StatusSource = Page.SourceText;
        SelectionSyncRequested?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateTitle()
    {
        // An empty part adds nothing; any other part is prefixed with " · ".
        static string Suffix(string text) => text.Length > 0 ? " · " + text : "";
        // Without a session there is nothing to name yet, so the title is left as it is.
        if (Session is null) return;
        // With the status bar hidden, the warning, edition and update notes go into the title instead.
        var warning = ShowStatusBar ? "" : _warning?.Item2 ?? "";
        var editionSuffix = ShowStatusBar ? "" : Licensing.TitleSuffix;
        var updateSuffix = ShowStatusBar ? "" : _updateTitleSuffix;
        // For a dirty project named Case with the status bar shown and no mode title, this gives
        // "SelsaRel — Case*"; with the bar hidden and a warning, the warning follows as " · " plus
        // its text.
        Title = $"SelsaRel — {ProjectName}{(Session.IsDirty ? "*" : "")}{Suffix(ModeTitle)}{Suffix(warning)}{Suffix(editionSuffix)}{Suffix(updateSuffix)}";
        ViewerWindowTitle = "Viewer — " + ProjectName;
    }

    /// <summary>
    /// Fills the tab counts and status texts, choosing singular or plural by the count, so 1 gives
    /// "1 family" and 3 gives "3 families".
    /// </summary>
    private void UpdateCounts()
    {
        var index = Session.Index;
        StatusDirty = Session.IsDirty ? "Unsaved changes" : "";
        var documentCount = index.Documents.Count;
        var familyCount = index.Families.Count;
        DocumentsTabCount = N(documentCount);
        PagesTabCount = N(Session.PageCount);
        DocumentsTabStatus = N(documentCount) + (documentCount == 1 ? " document" : " documents");
        PagesTabStatus = Pages(Session.PageCount);
        FamiliesText = N(familyCount) + (familyCount == 1 ? " family" : " families");
    }

    #endregion

    #region Small forms and dialogs

    /// <summary>
    /// Without pages there is nothing to go to; a null answer from the dialog leaves the current
    /// page unchanged.
    /// </summary>
    private void ShowGoTo()
    {
        if (!HasPages) return;
        var page = Dialogs.ShowGoToDialog(Owner, Session, CurrentPage);
        if (page is not null) Controller.GoTo(page.Value);
    }

    /// <summary>
    /// A negative current page means no page is shown, so there is no note to edit.
    /// </summary>
    private void EditNote()
    {
        var page = CurrentPage;
        if (page < 0) return;
        // The dialog gets the 1-based page number, page + 1; a null answer leaves the note
        // untouched.
        var note = Dialogs.ShowEditNote(Owner, Session.Pages[page].Note, page + 1);
        if (note is not null) Session.SetNote(page, note);
    }

    /// <summary>
    /// A document's title is stored on its first page, so the dialog reads and writes that page,
    /// not the current one.
    /// </summary>
    private void EditDocumentTitle()
    {
        if (CurrentPage < 0) return;
        var doc = CurrentDocument;
        var index = Session.Index;
        // A document index outside the list means no document starts at or before this page; this
        // is reported in the status bar rather than in a dialog.
        if (doc < 0 || doc >= index.Documents.Count)
        {
            ShowStatus("No document starts at or before this page, so there is nothing to title.");
            return;
        }
        var start = index.Documents[doc].FirstPage;
        var current = Session.Pages[start].Title;
        // When numbering can't produce a BegDoc, the empty string drops the parenthesis, giving
        // "document 3" rather than "document 3 (…)".
        var begDoc = NumberingChecks.TryGet(() => Context.Numbering.GetBegDoc(doc)) ?? "";
        var description = "document " + N(doc + 1) + (begDoc.Length > 0 ? " (" + begDoc + ")" : "");
        var typed = Dialogs.ShowEditDocumentTitle(Owner, current, description);
        // A cancel, or text identical to the current title, returns without calling SetTitle; a
        // null current title compares as empty.
        if (typed is null || string.Equals(typed, current ?? "", StringComparison.Ordinal)) return;
        Session.SetTitle(start, typed);
        // Clearing the text removes the title, and the status message says so instead of quoting
        // an empty title.
        ShowStatus(typed.Length == 0
            ? "Removed the title of document " + N(doc + 1) + "."
            : $"Document {N(doc + 1)}: “{typed}”.");
    }

    private void Export()
    {
        // Exporting needs pages, so an empty project gets an explanation instead of the dialog.
        if (!HasPages)
        {
            ShowInfo("Nothing to export", "Import PDFs and unitize them first.");
            return;
        }
        // Stop before the export dialog when pages to be produced come from source files that
        // can't be read or that have fewer pages than the project expects.
        var unavailable = UnreadableSourcesWithProducedPages();
        if (unavailable.Count > 0)
        {
            // At most MaxProblemsShown sources are listed; the rest are counted in a "…and N
            // more." line.
            ShowError("Some source files can't be read",
                "Pages to be produced come from source files that couldn't be opened when the project was loaded " +
                "(missing, damaged, locked, or the password was skipped), or that have fewer pages than the project " +
                "expects:\n\n" + string.Join("\n", unavailable.Take(MaxProblemsShown)) +
                (unavailable.Count > MaxProblemsShown ? "\n…and " + N(unavailable.Count - MaxProblemsShown) + " more." : "") +
                "\n\nReopen the project once the right files are available, or exclude those pages.");
            return;
        }
        // The catalog and worker pool are read into locals, so the exporter factory below uses
        // these same instances for the whole dialog.
        var catalog = Pdf.Catalog;
        var workers = Workers;
        // Probe the worker pool once more in case it was slow when the window opened.
        workers.ProbeAsync(true);
        // The export session lasts for as long as the dialog is open.
        using var _ = workers.BeginExportSession();
        // The dialog gets a factory rather than an exporter, and creates one from the worker pool
        // whenever it needs it.
        Dialogs.ShowExportDialog(Owner, Session, () => workers.CreateExporter(catalog));
    }

    /// <summary>The unreadable source files that pages to be produced come from, by source id.</summary>
    private List<string> UnreadableSourcesWithProducedPages()
    {
        // Walks the pages in order and skips excluded pages, sources already named and pages that
        // are available. Keying by source id in a SortedDictionary lists each source once, sorted
        // by id.
        var context = Context;
        var names = new SortedDictionary<int, string>();
        foreach (var page in Session.Pages)
        {
            if (page.Excluded || names.ContainsKey(page.SourceId) || !context.IsPageUnavailable(page)) continue;
            // When the source's available page count is known, the entry shows it next to the
            // 1-based page asked for. For example, a 10-page file used for SourcePageIndex 11
            // reads "(has 10 pages; the project uses page 12)".
            names[page.SourceId] = context.AvailablePageCount(page.SourceId) is { } have
                ? $"{context.SourceName(page.SourceId)} (has {N(have)} pages; the project uses page {N(page.SourcePageIndex + 1)})"
                : context.SourceName(page.SourceId);
        }
        return [.. names.Values];
    }

    /// <summary>
    /// Shows the dialog that sets up file handling (File -> Production settings...). Returns true
    /// when settings were changed, false on cancel.
    /// </summary>
    private bool EditProductionSettings(
        ProductionSettingsTab tab = ProductionSettingsTab.Numbering, string? schemaId = null,
        Window? owner = null)
    {
        // A cancelled dialog returns false and changes nothing. Otherwise the source data is
        // invalidated, the current page's info is rebuilt, and a full refresh is scheduled.
        if (!Dialogs.ShowProductionSettings(owner ?? Owner, Session, tab, schemaId)) return false;
        Context.InvalidateSources();
        Page.Update(Context, Controller.CurrentPage);
        _refreshAfterEdit.Schedule();
        return true;
    }

    #endregion

    #region Messages and the busy state

    /// <summary>
    /// These three helpers differ only in the message kind; all of them offer a single OK button.
    /// </summary>
    private void ShowError(string title, string message) =>
        Dialogs.ShowMessage(Owner, title, message, MessageKind.Error, MessageButtons.Ok);

    private void ShowWarning(string title, string message) =>
        Dialogs.ShowMessage(Owner, title, message, MessageKind.Warning, MessageButtons.Ok);

    private void ShowInfo(string title, string message) =>
        Dialogs.ShowMessage(Owner, title, message, MessageKind.Info, MessageButtons.Ok);

    /// <summary>Marks the window busy until the returned scope is disposed; scopes nest.</summary>
    private IDisposable BeginBusy(string text, CancellationTokenSource? cancellation = null)
    {
        // Each call deepens the nesting and overwrites the text and cancellation, so the innermost
        // scope's text and Esc target apply. Ending an inner scope does not restore the outer
        // text.
        _busyDepth++;
        BusyText = text;
        _busyCancellation = cancellation;
        CanCancelBusy = cancellation is not null;
        IsBusy = true;
        return new BusyScope(this);
    }

    private void EndBusy()
    {
        // Only the scope that brings the depth back to zero clears the busy state; inner scopes
        // just decrement the count.
        if (--_busyDepth > 0) return;
        _busyCancellation = null;
        CanCancelBusy = false;
        BusyText = "";
        IsBusy = false;
    }

    /// <summary>
    /// All numbers shown to the user go through SessionContext.Number, so they share one format.
    /// </summary>
    private static string N(int value) => SessionContext.Number(value);

    /// <summary>
    /// Gives "1 page" for one and "N pages" otherwise, including zero.
    /// </summary>
    private static string Pages(int value) => N(value) + (value == 1 ? " page" : " pages");

    #endregion

    #region The work area

    /// <summary>True when the open project is blank, unsaved and still uses the given default output folder.</summary>
    private bool IsUntouchedNewProject(string oldDefault) =>
        Session.FilePath is null && Session.PageCount == 0 && Session.Project.Sources.Count == 0 && !Session.IsDirty &&
        string.Equals(Session.Project.Export.OutputFolder, oldDefault, StringComparison.OrdinalIgnoreCase);

    /// <summary>A blank work area, set up from the wizard's answers or, without them, from the defaults.</summary>
    private ProjectSession NewUntitledSession(NewProjectSetup? setup = null)
    {
        // Without wizard answers the defaults are used, with the effective default output folder;
        // the null path makes the session untitled.
        setup ??= NewProjectSetup.Default(Settings.EffectiveDefaultOutputFolder);
        return new ProjectSession(setup.CreateProject(), null);
    }

    #endregion

    #region Save progress

    /// <summary>The open project's file name without its extension (or "Untitled").</summary>
    public string ProjectName => Session.FilePath is { } path ? Path.GetFileNameWithoutExtension(path) : "Untitled";

    /// <summary>True once the app is shutting down because Windows is ending the session.</summary>
    public bool IsSessionEnding { get; private set; }

    /// <summary>
    /// True only when a discard was answered for this same session object and its revision hasn't
    /// moved since; another session or a later revision makes it false.
    /// </summary>
    private bool IsDiscardPending => _pendingDiscard is (var pending, var revision) && ReferenceEquals(pending, Session) && revision == Session.Revision;

    /// <summary>
    /// Called once by the shell after it loaded: offers recovery of unsaved untitled work, shows the
    /// release notes after an update, and opens the paths given on the command line. Reports once
    /// if the keymap.json had problems.
    /// </summary>
    public void Start(IReadOnlyList<string> arguments, IReadOnlyList<string> keyMapProblems, bool releaseNotesDue = false)
    {
        // Problems in keymap.json are reported once, as a status warning with their count.
        if (keyMapProblems.Count > 0)
            ShowStatusWarning($"keymap.json: {keyMapProblems.Count} problem(s), see the log (Help > Open log folder).", "keymap.json problems");
        // The worker probe starts before the startup sequence, so it runs alongside the dialogs
        // below.
        StartWorkerProbe();
        // Order matters here: the recovery offer for untitled work comes first, then the release
        // notes, then the command-line paths, each awaited in turn.
        RunAsync(async () =>
        {
            await OfferUntitledRecoveryAsync();
            if (releaseNotesDue) ShowReleaseNotesAfterUpdate();
            if (arguments.Count > 0)
                await HandleDroppedPathsAsync(arguments);
        });
    }

    /// <summary>
    /// True when the work area can go: there are no unsaved changes, the user saved them, or chose to
    /// discard them (the discard then stays pending for this session and revision). False when the
    /// user cancelled or the save did not go through.
    /// </summary>
    public async Task<bool> ConfirmDiscardChangesAsync()
    {
        // Cleared first, so a cancel or a failed save leaves no earlier discard in force.
        _pendingDiscard = null; // an earlier discard answer no longer counts
        // A running autosave is allowed to finish before IsDirty is read.
        await FinishAutoSaveInProgressAsync();
        if (!Session.IsDirty) return true;
        switch (Dialogs.ShowMessage(Owner, "Unsaved changes", "Save changes to " + ProjectName + "?", MessageKind.Question, MessageButtons.YesNoCancel))
        {
            // Yes returns the save's own result, so a cancelled Save As or a failed save keeps the
            // work area.
            case MessageResult.Yes: return await SaveAsync(); // saving to a new path asks for it first
            case MessageResult.No:
                // The session and its revision are recorded together, so a later edit makes
                // IsDiscardPending false again.
                _pendingDiscard = (Session, Session.Revision); // an edit after this withdraws the discard
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Last chance before the app exits: stops the autosave and, when nothing unsaved is kept,
    /// deletes the recovery copy, waiting up to 5 s for the pending writes.
    /// </summary>
    public void PrepareForExit()
    {
        // Autosave is stopped before the recovery copy is deleted, and the copy is deleted only
        // when no unsaved work is kept.
        StopAutosave();
        if (!Session.IsDirty || IsDiscardPending)
        {
            DeleteRecoveryCopyAsync(Session);
            // If the writes don't finish within 5 s, the delay is only logged; the exit goes
            // ahead.
            if (!_writes.WaitUntilIdle(TimeSpan.FromSeconds(5))) AppLog.Warn("Deleting the recovery copy took over 5 s");
        }
    }

    /// <summary>
    /// Called when Windows ends the session. True when nothing would be lost: there are no unsaved
    /// changes, they are being discarded, or a recovery copy of them was just written. False asks
    /// Windows to wait and tells the user why.
    /// </summary>
    public bool PrepareForSessionEnd()
    {
        StopAutosave();
        // The checks short-circuit: a pending discard or no unsaved work succeeds without writing
        // anything, and only otherwise is a forced recovery copy written.
        if (IsDiscardPending || !HasUnsavedWork || TryEmergencyAutosave(true))
        {
            IsSessionEnding = true;
            return true;
        }
        ConfigureSaving();
        // From here the session end is refused; the reason goes to the log and to the status bar,
        // with the save hint.
        AppLog.Warn("Asking Windows to wait: " + ProjectName + " has unsaved changes and no recovery copy holds them");
        ShowStatusWarning(
            $"Windows is waiting to restart or sign out: no recovery copy holds the changes to {ProjectName}. " +
            SaveHint + " to keep them, or close the project.",
            SessionEndHeldNote);
        return false;
    }

    /// <summary>
    /// A dirty project without pages doesn't count as unsaved work, nor does one whose changes are
    /// being discarded.
    /// </summary>
    public bool HasUnsavedWork => Session.IsDirty && Session.PageCount > 0 && !IsDiscardPending;

    /// <summary>
    /// Writes a recovery copy of the unsaved changes right now. True when a copy holds them (or one
    /// was written in the last 30 s and force is off); false when there is nothing to copy, the
    /// recovery copy is off, or writing failed.
    /// </summary>
    public bool TryEmergencyAutosave(bool force = false)
    {
        // Any exception while writing is logged and turned into false, so callers at shutdown
        // never see it.
        try
        {
            // A clean project, or one without pages, has nothing worth copying.
            if (!Session.IsDirty || Session.PageCount == 0) return false;
            var plan = RecoveryPlanFor(Session.FilePath);
            if (plan is null) { AppLog.Info("No emergency recovery copy: the recovery copy is off (File › Recovery copy…)"); return false; }
            // A copy written in the last 30 s is recent enough unless forced.
            if (!force && DateTime.UtcNow - _lastEmergencySaveUtc < TimeSpan.FromSeconds(30)) return true;
            // The session state is captured and written to the plan's target. The 30 s timestamp
            // moves only after the write succeeds, so a failed write doesn't hold back the next
            // attempt.
            var written = WriteRecoveryCopyNow(ProjectState.Capture(Session), plan.Target);
            _lastEmergencySaveUtc = DateTime.UtcNow;
            // The copy is noted only for a project with a file path, and only when running on the
            // dispatcher's thread; a call from another thread skips it.
            if (plan.Target.ProjectPath is not null && _dispatcher.CheckAccess()) Recovery.NoteEmergencyCopy(written);
            AppLog.Info("Emergency recovery copy written to " + written);
            return true;
        }
        catch (Exception e) { AppLog.Error("Emergency autosave failed", e); return false; }
    }

    #endregion

    #region File menu commands

    /// <summary>
    /// Opens a project file, asking for one when path is null, and offers a recovery copy that is
    /// newer than the saved file.
    /// </summary>
    public async Task OpenProjectAsync(string? path = null)
    {
        // Opening while busy is ignored. A path that no longer exists is removed from the recent
        // list before the error is shown.
        if (IsBusy) return;
        path ??= Dialogs.PromptOpenProject(Owner, Settings.LastProjectFolder);
        if (path is null) return;
        if (!File.Exists(path))
        {
            RemoveRecent(path);
            ShowError("Project not found", path + "\n\nThis file no longer exists.");
            return;
        }
        var currentPath = Session.FilePath;
        // Reopening the same file changes how the lock is handled, how discards are treated, and
        // whether the file is read a second time.
        var reopening = currentPath is not null && SamePath(currentPath, path);
        // The project's own lock survives until LoadProjectAsync commits to the reopen: a
        // cancelled reopen must leave this window's lock armed. Any other project gets
        // its lock before anything of it is read: another window or user may hold it, in
        // which case it is not opened here.
        FileLock? projectLock = null;
        if (reopening)
        {
            // The window's own lock moves into the local, so the finally block can either hand it
            // back or pass it on to the reopened project.
            projectLock = _projectLock;
            _projectLock = null;
        }
        else if (FileLock.TryAcquire(ProjectLockPath(path), out projectLock) == FileLockResult.HeldElsewhere)
        {
            // Only HeldElsewhere stops the open; any other result goes ahead with whatever lock
            // TryAcquire produced.
            ShowWarning("Project already open", path + "\n\nThis project is open in another SelsaRel window, or by another user. Close it there first: two open copies would overwrite each other's saves and autosave.");
            return;
        }
        // These two flags tell the finally block whether the lock should return to the window,
        // stay with the new project, or be disposed.
        var committed = false;
        var opened = false;
        try
        {
            // The folder list and the active folder are read from the settings here, before the
            // background reads use them.
            string[] recoveryFolders = RecoveryCopies.FoldersOf(Settings).ToArray();
            // An active folder is set only when recovery copies go to their own folder; it is used
            // later to report that folder as unreachable.
            var activeFolder = Settings.RecoveryCopyLocation == RecoveryCopyLocation.Folder
                ? RecoveryCopies.NormalizeFolder(Settings.RecoveryCopyFolder) : null;
            UnitizationProject project;
            ProjectFileStamp? stamp;
            RecoveryCopySearch search;
            // Reading the project, its stamp and the recovery copies runs on a pool thread inside
            // a busy scope. A failure is logged and shown, and the return leaves the lock to the
            // finally block.
            using (BeginBusy("Opening " + Path.GetFileName(path) + "…"))
            {
                try
                {
                    (project, stamp, search) = await Task.Run(() =>
                    {
                        var stamped = ProjectFileStamp.TryRead(path);
                        return (ProjectSerializer.Load(path), stamped, FindRecoveryCopies(path, recoveryFolders));
                    });
                }
                catch (Exception e)
                {
                    AppLog.Error("Opening " + path + " failed", e);
                    ShowProjectOpenError(e.Message);
                    return;
                }
            }
            // The discard is confirmed only after the file loaded, so an unreadable file never
            // asks the user to give up their work.
            if (!await ConfirmDiscardChangesAsync()) return;
            // If the confirm awaited a save, the file may have been written meanwhile: a reopen
            // loads it again unless its stamp is unchanged, and looks for recovery copies again.
            if (reopening)
            {
                try
                {
                    using (BeginBusy("Looking for a recovery copy…"))
                    {
                        // The first result is held in locals for the lambda. The earlier load is
                        // reused only when both stamps exist and are equal; a missing stamp always
                        // reloads.
                        var known = stamp;
                        var loaded = project;
                        (project, stamp, search) = await Task.Run(() =>
                        {
                            var fresh = ProjectFileStamp.TryRead(path);
                            return (fresh == known && known is not null ? loaded : ProjectSerializer.Load(path), fresh,
                                FindRecoveryCopies(path, recoveryFolders));
                        });
                    }
                }
                catch (Exception e)
                {
                    AppLog.Error("Opening " + path + " again failed", e);
                    ShowProjectOpenError(e.Message);
                    return;
                }
            }
            string? recoveredFrom = null;
            var offer = RecoveryCopies.ChooseOffer(search.Copies, stamp);
            // Kept for the log alone: copies left out deliberately are recorded, not silent.
            foreach (var ignored in search.Copies.Where(c => !RecoveryCopies.HoldsUnsavedWork(c, stamp)))
                AppLog.Info($"The recovery copy {ignored.Path} ({ignored.WrittenUtc:O}) isn't offered: {path} was saved or " +
                    "changed after it was written");
            var answer = RecoveryAnswer.Nothing;
            // A reopen whose unsaved changes were just discarded offers nothing.
            if (!reopening || !IsDiscardPending)
            {
                // When a recovery copy is offered, the dialog shows its local write time and where
                // it lives.
                if (offer.Offer is { } copy)
                {
                    var choice = Dialogs.ShowMessage(Owner, "Recover unsaved work",
                        $"There is a recovery copy of this project from {copy.WrittenUtc.ToLocalTime():g}, newer than the saved file. " +
                        $"It is {RecoveryCopies.DescribeLocation(copy.Path, path)}.\n\n" +
                        "Yes: recover the unsaved work.\nNo: open the saved file and discard the recovery copy.\nCancel: don't open the project.",
                        MessageKind.Question, MessageButtons.YesNoCancel);
                    // Cancel returns before anything is committed, so a reopen keeps its lock and
                    // any other project's lock is disposed.
                    if (choice == MessageResult.Cancel) return;
                    // No discards the copy. Yes starts as Declined and becomes Recovered only
                    // once the copy has loaded; if reading fails, the saved file opens and the
                    // answer stays Declined.
                    answer = RecoveryAnswer.Declined;
                    if (choice == MessageResult.Yes)
                    {
                        using var __ = BeginBusy("Recovering unsaved work…");
                        try
                        {
                            project = await Task.Run(() => ProjectSerializer.Load(copy.Path));
                            answer = RecoveryAnswer.Recovered;
                            recoveredFrom = copy.Path;
                        }
                        catch (Exception e)
                        {
                            AppLog.Warn("Reading the recovery copy " + copy.Path + " failed", e);
                            ShowWarning("Recovery failed", "The recovery copy could not be read (" + e.Message + "). Opening the saved file instead.");
                        }
                    }
                }
            }
            (var consumed, var keep) = RecoveryCopies.Settle(search.Copies, offer, answer);
            // Settle splits the found copies into those to delete now and those to keep; the
            // consumed ones are deleted relative to this project's path.
            DeleteFoundRecoveryCopies(consumed, path);
            var recovered = answer == RecoveryAnswer.Recovered;
            // From here the open counts as committed, so a failed load disposes the new lock
            // instead of handing it back.
            committed = true;
            // The old session is let go in order: the discard is committed, pending writes finish,
            // and only then is the old lock released, before the new project loads.
            await CommitDiscardAsync();
            await FinishProjectWritesAsync();
            ReleaseProjectLock();
            if (!await LoadProjectAsync(project, path, recovered, stamp)) return;
            // The new lock is kept only after a successful load; a failed load returns and the
            // finally block disposes it.
            _projectLock = projectLock;
            opened = true;
            // The kept copies and the unreachable folders are recorded for the recovery tracking.
            Recovery.NoteOpened(keep.Select(c => c.Path), search.UnreachableFolders);
            // When the work was recovered from a copy that isn't at this project's current
            // recovery target, a new copy is requested so the unsaved work is written there too.
            if (recoveredFrom is not null && RecoveryPlanFor(path) is { } plan &&
                !SamePath(plan.Target.Path, recoveredFrom)) _saveScheduler.RequestRecoveryCopy();
            // Every folder that didn't answer is logged, so it is clear which places weren't
            // searched.
            foreach (var unreachable in search.UnreachableFolders)
                AppLog.Warn($"The recovery copy folder {unreachable} didn't answer; it wasn't checked for a copy of {path}");
            // An unreachable configured recovery folder is reported in the status bar too.
            if (activeFolder is not null && search.UnreachableFolders.Any(f => RecoveryCopies.SameFolder(f, activeFolder)))
                ShowStatusWarning(
                    $"The recovery copy folder {activeFolder} didn't answer, so it wasn't checked for a copy of {Path.GetFileName(path)}.",
                    RecoveryFolderNote,
                    $"The recovery copy folder {activeFolder} didn't answer within {RecoveryCopies.FolderProbeTimeout.TotalSeconds:0} s, " +
                    $"so it wasn't checked for a copy of {Path.GetFileName(path)}. Recovery copies go to your Windows profile " +
                    "until it answers and is found to hold no older copy of this project.");
        }
        finally
        {
            // The lock is handed back only when a reopen stopped before committing; in every other
            // unopened case it is disposed.
            if (!opened)
            {
                // A reopen that stopped before committing keeps the lock its window already holds.
                if (reopening && !committed) _projectLock = projectLock;
                else projectLock?.Dispose();
            }
        }
        // Reached only when the try block runs to its end, so the recent list and last folder
        // change only after a successful open.
        AddRecent(path);
        Settings.LastProjectFolder = Path.GetDirectoryName(path);
        SaveSettings();
    }

    /// <summary>
    /// Saves to the open project's file (or opens Save As when there is none). False when the user
    /// cancelled the Save As prompt or the save did not go through.
    /// </summary>
    public async Task<bool> SaveAsync() => Session.FilePath is not null
        ? await SaveToAsync(Session.FilePath)
        : await SaveAsAsync();

    /// <summary>Asks for a file to save the project to, starting in the project's folder. False when cancelled or busy.</summary>
    public async Task<bool> SaveAsAsync()
    {
        // Busy returns false, the same result as a cancel.
        if (IsBusy) return false;
        // The prompt starts in the project's folder, or in the last project folder for an untitled
        // project.
        var folder = Session.FilePath is { } current ? Path.GetDirectoryName(current) : Settings.LastProjectFolder;
        var path = Dialogs.PromptSaveProject(Owner, folder, ProjectName);
        // A cancelled prompt gives false without saving.
        return path is not null && await SaveToAsync(path);
    }

    /// <summary>Files or folders dropped on the window.</summary>
    public void OpenDroppedPaths(IReadOnlyList<string> paths) => RunAsync(() => HandleDroppedPathsAsync(paths));

    #endregion

    #region Bringing PDFs in

    /// <summary>
    /// Imports PDFs, in the order given (Import PDFs...). When preselectedFiles is given the
    /// dialog opens with exactly those files; otherwise it opens on the last import folder.
    /// Read failures are reported by file name at the end instead of stopping the import.
    /// </summary>
    public async Task ImportAsync(IReadOnlyList<string>? preselectedFiles = null)
    {
        // Importing while busy is ignored; a cancelled dialog or an empty file list returns
        // without changes.
        if (IsBusy) return;
        // The split-name mode is read once, so the dialog and the import branch agree on it.
        var splitName = IsSplitName;
        var request = Dialogs.ShowImportDialog(Owner, Settings.LastImportFolder, Settings.BreakAtEachImportedFile, preselectedFiles, splitName);
        if (request is null || request.Files.Count == 0) return;
        // The break-at-each-file choice is remembered only for ordinary imports, never for
        // split-name imports.
        if (!splitName) Settings.BreakAtEachImportedFile = request.BreakAtEachFile;
        // The next import starts in the first file's folder; when that folder can't be found, the
        // previous one is kept.
        Settings.LastImportFolder = Path.GetDirectoryName(request.Files[0]) ?? Settings.LastImportFolder;

        if (splitName) { await ImportSplitNameAsync(request); return; }

        var session = Session;
        var problems = new List<string>();
        int firstNewPage = -1, importedFiles = 0, importedPages = 0;
        // The cancellation source is given to the busy scope, so Esc can cancel, and it is checked
        // between files only.
        using var cancellation = new CancellationTokenSource();
        using (BeginBusy("Importing…", cancellation))
        {
            var index = 0;
            foreach (var file in request.Files)
            {
                // A cancel stops before the next file and reports how many were left; with 5 files
                // and the cancel seen before the third (index 2), 3 are reported as not imported.
                if (cancellation.IsCancellationRequested)
                {
                    problems.Add("Import cancelled: " + N(request.Files.Count - index) + " file(s) were not imported.");
                    break;
                }
                BusyText = $"Importing {N(index + 1)} of {N(request.Files.Count)}: {Path.GetFileName(file)}   (Esc cancels)";
                // The source id is taken before the file is opened, and one that yields no pages
                // is closed again.
                var sourceId = session.Project.NextSourceId();
                // A null count moves on to the next file; no message about that file is added
                // here.
                int? pageCount = await OpenSourceAsync(sourceId, file, problems);
                index++;
                if (pageCount is not (int count and > 0))
                {
                    if (pageCount == 0)
                    {
                        problems.Add(Path.GetFileName(file) + ": the PDF has no pages.");
                        // A PDF that opens with zero pages is reported and its source closed, so
                        // it isn't left open.
                        await CloseSourceAsync(sourceId);
                    }
                    continue;
                }
                // The file's length and modification time are stored with the source.
                var (length, modified) = ReadFileStamp(file);
                session.AddSource(file, count, length, modified, request.Custodian, request.BreakAtEachFile);
                // The new pages are taken to be the last count pages. For example, 40 pages plus a
                // 12-page file gives 52 − 12 = 40, the zero-based first new page.
                if (firstNewPage < 0) firstNewPage = session.PageCount - count;
                importedFiles++;
                importedPages += count;
            }
        }
        // After the import, the view jumps to the first page of the first imported file.
        if (firstNewPage >= 0) Controller.GoTo(firstNewPage);
        if (importedFiles > 0) ShowStatus($"Imported {N(importedFiles)} file(s), {N(importedPages)} pages.");
        // Problems are summarised in one warning at the end instead of interrupting the import
        // file by file.
        if (problems.Count > 0) ShowWarning("Import finished with problems", Summarize(problems));
    }

    #endregion
}
