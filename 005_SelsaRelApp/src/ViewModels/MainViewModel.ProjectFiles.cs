/*
 * Opens, saves and closes projects and their source PDFs. A project is loaded by closing the old
 * project's PDFs, opening each source under its id (asking for a password when a PDF has one, and
 * looking for a file that moved, first through the moves learned so far, then by asking), and only
 * then attaching its session. A source that can't be had stays in the project as unavailable. A
 * save goes through the write queue like every other write, under the lock of the file it goes
 * to, and ends the recovery copies the saved work no longer needs. The project and the untitled
 * autosave copy are held through lock files beside them; a copy left by a crash is one nobody
 * holds. Also here: the recent-projects list, the start screen's rows, dropped files, the
 * emergency recovery copy written outside the queue, and unitizing from the PDFs' bookmarks.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Resources.OpenCard;
using SelsaRel.App.Services;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Persistence;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private IRelayCommand<CommandId>? _executeCommand;
    private IReadOnlyList<StartAction>? _startActions;
    private IReadOnlyList<StartAction>? _settingsActions;

    /// <summary>One numbered row of the start screen: what it says, its tooltip and what it runs.</summary>
    public sealed record StartAction(string Label, string Tooltip, ICommand Command);

    /// <summary>The start screen's and the Unitize button's command: the command it carries runs as from a menu.</summary>
    public IRelayCommand<CommandId> ExecuteCommand => _executeCommand ??= new RelayCommand<CommandId>(command => Execute(command, "a button"));

    /// <summary>The start screen's numbered actions: a new project, an existing one, PDFs to import.</summary>
    public IReadOnlyList<StartAction> StartActions => _startActions ??=
    [
        .. new[] { CommandId.NewProject, CommandId.OpenProject, CommandId.ImportPdfs }.Select(id =>
            new StartAction(CommandInfo.DisplayName(id) + "…", Tooltips[id.ToString()], new RelayCommand(() => Execute(id, "the start screen")))),
    ];

    /// <summary>The settings bar's action buttons, in the form of the start actions: its Export button.</summary>
    public IReadOnlyList<StartAction> SettingsActions => _settingsActions ??=
    [
        new StartAction(CommandInfo.ShortName(CommandId.ExportProduction) + "…", Tooltips[nameof(CommandId.ExportProduction)],
                        new RelayCommand(() => Execute(CommandId.ExportProduction, "the settings bar"))),
    ];

    /// <summary>The recent projects as the start screen's cards, most recent first; each opens its project.</summary>
    public IReadOnlyList<RecentProjectRow> RecentShellRows =>
        [.. RecentProjects.Select(item => new RecentProjectRow(item.Path, new RelayCommand(() => RunAsync(() => OpenProjectAsync(item.Path)))))];

    /// <summary>Whether timed recovery copies are written: a place is chosen and the interval isn't zero.</summary>
    private bool IsRecoveryCopyOn => Settings.RecoveryCopyLocation != RecoveryCopyLocation.Off && Settings.AutosaveSeconds > 0;

    /// <summary>Where the open project's recovery copies go and which of them are known; made on first use, on the save scheduler's clock.</summary>
    private RecoveryCopyPolicy Recovery => _recoveryPolicy ??= new RecoveryCopyPolicy(Settings, () => Now);

    // --- recent projects -----------------------------------------------------------------------

    /// <summary>Puts a project at the top of the recent list; the same file under another spelling isn't listed twice.</summary>
    private void AddRecent(string path)
    {
        for (int i = RecentProjects.Count - 1; i >= 0; i--)
        {
            if (SamePath(RecentProjects[i].Path, path))
                RecentProjects.RemoveAt(i);
        }

        RecentProjects.Insert(0, new RecentProjectItem(path));
        while (RecentProjects.Count > MaxRecentProjects)
            RecentProjects.RemoveAt(RecentProjects.Count - 1);
        OnPropertyChanged(nameof(HasRecentProjects));
        OnPropertyChanged(nameof(RecentShellRows));
    }

    /// <summary>Drops a project from the recent list (its file is gone) and saves the list.</summary>
    private void RemoveRecent(string path)
    {
        for (int i = RecentProjects.Count - 1; i >= 0; i--)
        {
            if (SamePath(RecentProjects[i].Path, path))
                RecentProjects.RemoveAt(i);
        }

        SaveSettings();
        OnPropertyChanged(nameof(HasRecentProjects));
        OnPropertyChanged(nameof(RecentShellRows));
    }

    /// <summary>Whether two paths name the same file, whatever their spelling or letter case.</summary>
    private static bool SamePath(string a, string b) => RecoveryCopies.SameProject(a, b);

    // --- source PDFs ---------------------------------------------------------------------------

    /// <summary>
    /// Opens a PDF under a source id, asking for its password as long as a wrong one is given. The
    /// page count, or null when it couldn't be opened or its password wasn't given; why goes to
    /// <paramref name="problems"/>.
    /// </summary>
    private async Task<int?> OpenSourceAsync(int sourceId, string file, List<string> problems)
    {
        // A password given for this file before is tried first, so a reopened project doesn't ask again.
        string? password = _passwords.GetValueOrDefault(file);
        while (true)
        {
            try
            {
                int pageCount = await Task.Run(() => Pdf.Catalog.Open(sourceId, file, password));
                if (password is not null)
                {
                    _passwords[file] = password;
                    _sourcePasswords[sourceId] = password;
                }

                return pageCount;
            }
            catch (PdfOpenException ex) when (ex.Error == PdfOpenError.PasswordRequired)
            {
                // A password that was tried and refused asks again, saying so.
                password = Dialogs.ShowPasswordPrompt(Owner, Path.GetFileName(file), password is not null);
                if (password is null)
                {
                    problems.Add(Path.GetFileName(file) + ": the PDF is password protected and no password was given.");
                    return null;
                }
            }
            catch (Exception ex) when (ex is PdfOpenException or IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Opening " + file + " failed", ex);
                problems.Add(Path.GetFileName(file) + ": " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>Opens a PDF as <see cref="OpenSourceAsync(int, string, List{string})"/> does, with its bookmarks when asked for them.</summary>
    private async Task<(int PageCount, IReadOnlyList<PdfBookmark> Bookmarks)?> OpenSourceAsync(int sourceId, string file, List<string> problems, bool readBookmarks)
    {
        if (await OpenSourceAsync(sourceId, file, problems) is not { } pageCount)
            return null;
        if (!readBookmarks || pageCount == 0)
            return (pageCount, NoBookmarks);
        try
        {
            return (pageCount, await Task.Run(() => Pdf.Catalog.GetBookmarks(sourceId)));
        }
        catch (Exception ex)
        {
            // Bookmarks only guide the split; a PDF whose outline can't be read is imported without one.
            AppLog.Warn("Reading the bookmarks of " + file + " failed", ex);
            return (pageCount, NoBookmarks);
        }
    }

    /// <summary>The password a source was opened with, for the worker processes; null when it has none.</summary>
    private string? SourcePassword(int sourceId) => _sourcePasswords.TryGetValue(sourceId, out string? password) ? password : null;

    private async Task CloseSourceAsync(int sourceId)
    {
        _sourcePasswords.TryRemove(sourceId, out _);
        await Task.Run(() => Pdf.Catalog.Close(sourceId));
    }

    /// <summary>Closes every PDF of the project that was open, with its caches: the next project's sources reuse the ids.</summary>
    private async Task ResetSourcesAsync()
    {
        _sourcePasswords.Clear();
        await Pdf.ResetForNewProjectAsync();
    }

    /// <summary>A file's length and last write time, as a source records them; a length of 0 when it can't be read.</summary>
    private static (long Length, DateTime LastWriteTimeUtc) ReadFileStamp(string path)
    {
        try
        {
            FileInfo info = new(path);
            return (info.Length, info.LastWriteTimeUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (0, DateTime.MinValue);
        }
    }

    /// <summary>The problems of an import or an open, one a line: the first <see cref="MaxProblemsShown"/>, and how many more.</summary>
    private static string Summarize(IReadOnlyList<string> problems) =>
        string.Join("\n", problems.Take(MaxProblemsShown)) +
        (problems.Count > MaxProblemsShown ? "\n…and " + N(problems.Count - MaxProblemsShown) + " more." : "");

    // --- opening and closing ---------------------------------------------------------------------

    /// <summary>
    /// Puts a project read from disk or from a recovery copy on screen: the old project's PDFs are
    /// closed, this one's opened, and its session attached. False when the person cancelled while
    /// a moved PDF was looked for; the work area is then left empty, since the old project is gone.
    /// </summary>
    private async Task<bool> LoadProjectAsync(UnitizationProject project, string? path, bool recovered, ProjectFileStamp? stamp)
    {
        HashSet<int> unavailable = new();
        Dictionary<int, int> truncated = new();
        List<string> problems = new();
        int relinked = 0;
        bool cancelled = false;
        using (BeginBusy("Opening " + (path is null ? "the recovered project" : Path.GetFileName(path)) + "…"))
        {
            // The old project's PDFs go first: this project's sources reuse their ids.
            await ResetSourcesAsync();
            SourceRelinker relinker = new(path is null ? null : Path.GetDirectoryName(path));
            bool skipAll = false;
            List<SourceFile> sources = project.Sources;
            for (int i = 0; i < sources.Count && !cancelled; i++)
            {
                SourceFile source = sources[i];
                BusyText = $"Opening {N(i + 1)} of {N(sources.Count)}: {source.FileName}";
                int? pageCount = null;
                if (File.Exists(source.Path))
                {
                    pageCount = await OpenSourceAsync(source.Id, source.Path, problems);
                }
                else
                {
                    RelinkResult found = await RelinkAsync(source, relinker, ask: !skipAll);
                    switch (found.Outcome)
                    {
                        case RelinkOutcome.Found:
                            AppLog.Info($"{source.Path} was found at {found.Path}" + (found.Automatic ? " (where files moved the same way were)" : ""));
                            source.Path = found.Path!;
                            pageCount = found.PageCount;
                            relinked++;
                            break;
                        case RelinkOutcome.CancelOpening:
                            cancelled = true;
                            continue;
                        default:
                            skipAll |= found.Outcome == RelinkOutcome.SkipAll;
                            problems.Add(source.FileName + ": not found at " + source.Path + ".");
                            break;
                    }
                }

                // A source that can't be had keeps its pages in the project, shown and produced as missing.
                if (pageCount is not { } available)
                    unavailable.Add(source.Id);
                else if (available < source.PageCount)
                    truncated[source.Id] = available;
            }

            if (cancelled)
            {
                AttachSession(NewUntitledSession(), new HashSet<int>());
                await ResetSourcesAsync();
            }
        }

        if (cancelled)
        {
            AppLog.Info("Opening " + (path ?? "the recovered project") + " was cancelled while a missing PDF was looked for");
            ShowStatus("Opening cancelled.");
            return false;
        }

        ProjectSession session = new(project, path);
        AttachSession(session, unavailable, truncated);
        _projectFileStamp = stamp;
        if (recovered || relinked > 0)
        {
            // What's on screen isn't what the file holds: recovered work, or PDFs found at new
            // places, stay unsaved until the project is saved.
            session.NotifySettingsChanged();
            // Recovered work is already in the copy it came from, so no copy of it is due yet.
            if (relinked == 0)
                _saveScheduler.SuppressRecovery(session.Revision);
        }

        AppLog.Info($"Opened {path ?? "a recovered untitled project"}{(recovered ? " from its recovery copy" : "")}: {session.PageCount} pages, " +
            $"{project.Sources.Count} PDFs, {unavailable.Count} unavailable, {truncated.Count} incomplete, {relinked} found at new places");
        ShowStatus(recovered ? "Recovered the unsaved work of " + ProjectName + "." : $"Opened {ProjectName}: {Pages(session.PageCount)}.");
        if (problems.Count > 0)
        {
            ShowWarning("Some PDFs couldn't be opened", Summarize(problems) +
                "\n\nTheir pages stay in the project but can't be shown or produced. Reopen the project once the files are available.");
        }

        return true;
    }

    /// <summary>
    /// Looks for a source that isn't where the project saw it: where files moved the same way were
    /// found, then, when <paramref name="ask"/> is set, by asking until a file that opens is picked
    /// or the person skips or cancels.
    /// </summary>
    private async Task<RelinkResult> RelinkAsync(SourceFile source, SourceRelinker relinker, bool ask)
    {
        // A candidate that doesn't open is no find, and no problem of its own: the question follows.
        if (relinker.Find(source) is { } candidate && await OpenSourceAsync(source.Id, candidate, new List<string>()) is { } count)
        {
            relinker.Learn(source.Path, candidate);
            return new RelinkResult(RelinkOutcome.Found, candidate, count, Automatic: true);
        }

        if (!ask)
            return new RelinkResult(RelinkOutcome.SkipAll);

        string? problem = null;
        while (true)
        {
            MissingSourceChoice choice = Dialogs.PromptLocateMissingSource(Owner, source, relinker.LastFolder, problem);
            switch (choice.Action)
            {
                case MissingSourceAction.Located when choice.Path is { } located:
                    List<string> refused = new();
                    if (await OpenSourceAsync(source.Id, located, refused) is { } pageCount)
                    {
                        relinker.Learn(source.Path, located);
                        return new RelinkResult(RelinkOutcome.Found, located, pageCount);
                    }

                    // The picked file doesn't open: the question comes back, saying why.
                    relinker.RememberFolder(located);
                    problem = "That file couldn't be opened. " + string.Join(" ", refused);
                    break;
                case MissingSourceAction.Skip:
                    return new RelinkResult(RelinkOutcome.Skip);
                case MissingSourceAction.SkipAll:
                    return new RelinkResult(RelinkOutcome.SkipAll);
                default:
                    return new RelinkResult(RelinkOutcome.CancelOpening);
            }
        }
    }

    /// <summary>
    /// The closing project's discard takes effect: unless it still holds unsaved work it hasn't
    /// given up, its recovery copies are deleted.
    /// </summary>
    private async Task CommitDiscardAsync()
    {
        if (Session.IsDirty && !IsDiscardPending)
            return;
        if (IsDiscardPending)
            AppLog.Info("Unsaved changes to " + ProjectName + " discarded");
        await DeleteRecoveryCopyAsync(Session);
    }

    /// <summary>The lock file beside a project: "Case.unitize" is held through "Case.unitize.lock".</summary>
    private static string ProjectLockPath(string projectPath) => projectPath + LockExtension;

    /// <summary>The lock file beside an untitled project's autosave copy; its folder is made if it isn't there yet, so the first window can hold it too.</summary>
    private static string AutosaveLockPath(string autosavePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(autosavePath)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The autosave folder " + Path.GetDirectoryName(autosavePath) + " couldn't be made", ex);
        }

        return autosavePath + LockExtension;
    }

    private void ReleaseProjectLock()
    {
        _projectLock?.Dispose();
        _projectLock = null;
    }

    /// <summary>What the project information window shows about the open project.</summary>
    private ProjectSummary BuildProjectSummary() => ProjectSummary.Build(Session, Context.IsSourceUnavailable, Context.AvailablePageCount);

    /// <summary>Files or folders dropped on the window, or named on the command line: a project opens, PDFs (and the PDFs in folders) are imported.</summary>
    private async Task HandleDroppedPathsAsync(IReadOnlyList<string> paths)
    {
        string? project = paths.FirstOrDefault(p => string.Equals(Path.GetExtension(p), ProjectSerializer.FileExtension, StringComparison.OrdinalIgnoreCase));
        List<string> pdfs = [.. paths.SelectMany(p => Directory.Exists(p)
            ? Directory.EnumerateFiles(p, "*.pdf")
            : string.Equals(Path.GetExtension(p), ".pdf", StringComparison.OrdinalIgnoreCase) ? [p] : [])];
        if (project is null && pdfs.Count == 0)
        {
            ShowStatus("Nothing to open: drop PDFs, folders of PDFs or a SelsaRel project (" + ProjectSerializer.FileExtension + ").");
            return;
        }

        if (project is not null)
            await OpenProjectAsync(project);
        if (pdfs.Count > 0)
            await ImportAsync(pdfs);
    }

    // --- recovery copies -----------------------------------------------------------------------

    /// <summary>A different project is on screen: what was known of the last one's recovery copies, and the notes about them, go.</summary>
    private void ForgetRecoveryCopies()
    {
        Recovery.Forget();
        _lastEmergencySaveUtc = DateTime.MinValue;
        ClearStatusWarning(RecoveryRedirectedNote);
        ClearStatusWarning(RecoveryFolderNote);
        ClearStatusWarning(RecoveryNotOfferedNote);
    }

    /// <summary>
    /// At start: offers the unsaved work of an untitled project that a SelsaRel which ended
    /// abruptly left in the autosave folder. Copies another running window holds are its own.
    /// </summary>
    private async Task OfferUntitledRecoveryAsync()
    {
        List<(string Path, DateTime WrittenUtc)> copies;
        try
        {
            copies = await Task.Run(() => !Directory.Exists(AutosaveFolder) ? [] : Directory
                .EnumerateFiles(AutosaveFolder, "untitled-*" + ProjectSerializer.FileExtension)
                .Where(copy => !SamePath(copy, UntitledAutosavePath))
                .Select(copy => (copy, File.GetLastWriteTimeUtc(copy)))
                .OrderByDescending(copy => copy.Item2)
                .ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The autosave folder " + AutosaveFolder + " couldn't be read", ex);
            return;
        }

        foreach (var (copy, writtenUtc) in copies)
        {
            if (FileLock.TryAcquire(AutosaveLockPath(copy), out FileLock? held) == FileLockResult.HeldElsewhere)
                continue;
            using (held)
            {
                UnitizationProject project;
                try
                {
                    project = await Task.Run(() => ProjectSerializer.Load(copy));
                }
                catch (ProjectFormatException ex)
                {
                    AppLog.Warn("The untitled recovery copy " + copy + " can't be read", ex);
                    continue;
                }

                // A copy without pages holds no work worth a question.
                MessageResult choice = project.Pages.Count == 0 ? MessageResult.No : Dialogs.ShowMessage(Owner, "Recover unsaved work",
                    $"SelsaRel ended with an untitled project open. Its unsaved work from {writtenUtc.ToLocalTime():g} ({Pages(project.Pages.Count)}) was kept.\n\n" +
                    "Yes: recover it.\nNo: discard it.\nCancel: decide the next time SelsaRel starts.",
                    MessageKind.Question, MessageButtons.YesNoCancel);
                if (choice == MessageResult.Cancel || (choice == MessageResult.Yes && !await LoadProjectAsync(project, null, recovered: true, null)))
                    return;

                // Recovered or declined, the copy has done its job; recovered work gets this window's own copy.
                _ = FinishRecoveryDeleteAsync(copy, _writes.DeleteRecoveryAsync(copy, null!, long.MaxValue), null);
                if (choice == MessageResult.Yes)
                {
                    _saveScheduler.RequestRecoveryCopy();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Writes a recovery copy at once, outside the write queue (which may be what's stuck), and
    /// says where it went: at the target, or at its fallback in the profile folder when the
    /// target can't be written.
    /// </summary>
    private static string WriteRecoveryCopyNow(ProjectState state, RecoveryCopyTarget target)
    {
        RecoveryHeader? header = target.ProjectPath is { } project
            ? new RecoveryHeader(project, RecoveryCopies.ReadStampWithin(project, RecoveryCopies.StampReadTimeout) ?? target.BasedOn, DateTime.UtcNow)
            : null;
        try
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(target.Path))!;
            // A chosen folder gets EmergencyProbeTimeout to answer, so a share that hangs can't
            // hold up the end of the session.
            if (target.FolderMustExist && RecoveryCopies.ProbeFolder(folder, EmergencyProbeTimeout) is not true)
                throw new FolderNotAnsweringException(folder, EmergencyProbeTimeout);
            // A copy from an earlier session standing there is left for its own recovery.
            if (target.KeepUnknownCopy && File.Exists(target.Path))
                throw new RecoveryCopyInTheWayException(target.Path, null);
            Directory.CreateDirectory(folder);
            ProjectSerializer.SaveRecoveryCopy(state, target.Path, header);
            return target.Path;
        }
        catch (Exception ex) when (target.FallbackPath is { } fallback)
        {
            AppLog.Warn($"The emergency recovery copy couldn't be written to {target.Path}; it goes to {fallback}", ex);
            Directory.CreateDirectory(Path.GetDirectoryName(fallback)!);
            ProjectSerializer.SaveRecoveryCopy(state, fallback, header);
            return fallback;
        }
    }

    // --- saving --------------------------------------------------------------------------------

    /// <summary>
    /// Saves the project to a file through the write queue. A new place is locked first, and the
    /// old place's lock goes once the save has landed. False when the file is open elsewhere or
    /// the save failed; the person has been told why.
    /// </summary>
    private async Task<bool> SaveToAsync(string path)
    {
        if (IsBusy)
            return false;
        ProjectSession session = Session;
        string? previous = session.FilePath;
        bool moving = previous is null || !SamePath(previous, path);
        FileLock? newLock = null;
        if (moving && FileLock.TryAcquire(ProjectLockPath(path), out newLock) == FileLockResult.HeldElsewhere)
        {
            ShowWarning("Project already open", path + "\n\nThis project is open in another SelsaRel window, or by another user. Close it there first, or save under another name.");
            return false;
        }

        ProjectState state = ProjectState.Capture(session);
        ProjectWriteResult result;
        using (BeginBusy("Saving " + Path.GetFileName(path) + "…"))
        {
            // The recovery copies of the work being saved go once the save has landed.
            result = await _writes.SaveAsync(state, path, ProjectSaveKind.Manual, null, LocalRecoveryCopiesOf(previous));
        }

        if (result.Outcome != ProjectWriteOutcome.Written)
        {
            newLock?.Dispose();
            AppLog.Warn($"Saving {path} failed after {result.Attempts} attempt(s)", result.Error);
            ShowError("Could not save the project", path + "\n\nThe project couldn't be saved: " + result.Reason + ".");
            return false;
        }

        if (result.CleanupError is { } cleanupError)
            AppLog.Warn("Deleting the recovery copy of " + path + " failed", cleanupError);
        if (moving)
        {
            ReleaseProjectLock();
            _projectLock = newLock;
            session.FilePath = path;
        }

        session.MarkSaved(result.Revision);
        _projectFileStamp = result.Stamp;
        _saveScheduler.NoteSaved(result.Revision, session.Revision, Now);
        QueueRemoteRecoveryDeletes(Recovery.DetachLocal(LocalRecoveryCopiesOf(path)), session, result.Revision, afterSave: true);
        ClearStatusWarning(AutoSaveFailedNote);
        ClearStatusWarning(AutoSavePausedNote);
        AddRecent(path);
        Settings.LastProjectFolder = Path.GetDirectoryName(path);
        SaveSettings();
        UpdateTitle();
        UpdateCounts();
        AppLog.Info($"Saved {path} (revision {result.Revision}, {state.PageCount} pages)");
        ShowStatus("Saved " + Path.GetFileName(path));
        return true;
    }

    // --- unitizing from bookmarks --------------------------------------------------------------

    /// <summary>
    /// Unitize › from the PDFs' bookmarks: reads the open PDFs' outlines, lets the person choose
    /// what they start, and applies the breaks and titles as one step.
    /// </summary>
    private async Task UnitizeCurrentPdfsAsync()
    {
        if (IsBusy || !HasPages)
            return;
        ProjectSession session = Session;
        Dictionary<int, IReadOnlyList<PdfBookmark>> bookmarks = new();
        using (BeginBusy("Reading the bookmarks…"))
        {
            foreach (SourceFile source in session.Project.Sources)
            {
                // A PDF that couldn't be opened has no outline to read.
                if (Context.IsSourceUnavailable(source.Id))
                    continue;
                try
                {
                    bookmarks[source.Id] = await Task.Run(() => Pdf.Catalog.GetBookmarks(source.Id));
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Reading the bookmarks of " + source.Path + " failed", ex);
                }
            }
        }

        if (!ReferenceEquals(session, Session))
            return;
        BookmarkSelsarel bookmarked = BookmarkSelsarel.Create(session, bookmarks);
        if (bookmarked.IsEmpty)
        {
            ShowInfo("Unitize from bookmarks", bookmarked.DescribeFound() + " There is nothing to unitize from.");
            return;
        }

        // Split & Name projects have documents only, so a second level starts nothing there.
        AutoUnitizeOptions Fit(AutoUnitizeOptions options) => IsSplitName ? options with { SecondLevelStartsAttachments = false } : options;
        if (Dialogs.ShowAutoUnitizeOptions(Owner, bookmarked.DescribeFound(), options => bookmarked.Plan(Fit(options)).DescribeChanges()) is not { } chosen)
            return;
        BookmarkPlan plan = bookmarked.Plan(Fit(chosen));
        if (plan.Changes.Count == 0)
        {
            ShowStatus("The bookmarks change nothing: their breaks and titles are all there already.");
            return;
        }

        session.ApplyStates(plan.Changes, "Unitize from bookmarks");
        AppLog.Info("Unitized from bookmarks: " + plan.DescribeChanges());
        string undo = Shortcuts["Undo"];
        ShowStatus("Unitized from bookmarks: " + plan.DescribeChanges() + (undo.Length > 0 ? " · " + undo + " to undo" : ""));
    }
}
