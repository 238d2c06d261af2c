/*
 * Handles two flows of the main view model: publishing the result of a queued autosave write, and
 * starting a new project. PersistAutoSaveAsync awaits the write, always logs it, and changes
 * session state, the file stamp, the save scheduler and the status bar only when the captured
 * session is still active and still saves to the same path. A write that finishes after the user
 * switched projects is therefore only logged. NewProjectAsync runs the dialog, then confirms the
 * discard, then finishes pending project writes and releases the lock before it attaches the fresh
 * session.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Dialogs;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Persistence;
using SelsaRel.Core.Unitization;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

/// <summary>All application state. Thin <see cref="SessionContext"/>s ferry the few things
/// that genuinely vary per session; everything else operates on the active session.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly partial record struct RelinkResult;

    private enum RelinkOutcome
    {
        /// <summary>The import is backed by a file again.</summary>
        Found,
        Skip,
        SkipAll,
        CancelOpening,
    }

    /// <summary>
    /// A successfully opened import: its source id, its <see cref="Path"/> and
    /// <see cref="PageCount"/>, and its <see cref="Bookmarks"/>.
    /// </summary>
    private sealed record OpenedImport(int SourceId, string Path, int PageCount, IReadOnlyList<PdfBookmark> Bookmarks);

    /// <summary>
    /// Awaits one queued autosave write and publishes its outcome. The result is only shown
    /// when the session it was captured from is still the current one and still saves to
    /// the same file.
    /// </summary>
    private async Task PersistAutoSaveAsync(
        Task<ProjectWriteResult> write, ProjectSession session, string path, int pages, TimeSpan capture)
    {
        // Timing starts before the await, so the logged "queue and write" time covers waiting for
        // the write as well as the write itself, apart from the capture time the caller passes in.
        var measuredFrom = Stopwatch.GetTimestamp();
        var result = await write;
        var elapsed = Stopwatch.GetElapsedTime(measuredFrom);
        // Both conditions are needed: a different session object, a session with no file path, or
        // a file path that no longer matches makes the outcome log-only.
        var onCurrent = ReferenceEquals(session, Session) &&
            (session.FilePath is { } current && SamePath(current, path));
        var file = Path.GetFileName(path);
        switch (result.Outcome)
        {
            case ProjectWriteOutcome.Written:
                AppLog.Info(string.Create(CultureInfo.InvariantCulture,
                    $"Auto-saved {path} (revision {result.Revision}, {pages:N0} pages; " +
                    $"capture {capture.TotalMilliseconds:0.0} ms, " +
                    $"queue and write {elapsed.TotalMilliseconds:0} ms, " +
                    $"{result.Attempts} attempt(s))"));
                // A failed cleanup of the recovery copy is only logged; the save still counts as
                // successful.
                if (result.CleanupError is { } cleanupError)
                    AppLog.Warn($"Deleting the recovery copy of {path} failed", cleanupError);
                if (onCurrent)
                {
                    // The revision the write captured is recorded as saved, not session.Revision;
                    // the scheduler also receives the current revision, so edits made during the
                    // write stay visible to it.
                    session.MarkSaved(result.Revision);
                    _projectFileStamp = result.Stamp;
                    _saveScheduler.NoteSaved(result.Revision, session.Revision, Now);
                    // Local recovery copies of this path are detached, and their remote deletion
                    // is queued against the saved revision.
                    QueueRemoteRecoveryDeletes(Recovery.DetachLocal(LocalRecoveryCopiesOf(path)),
                        session, result.Revision, afterSave: true);
                    UpdateTitle();
                    UpdateCounts();
                    ClearStatusWarning(AutoSaveFailedNote);
                    ClearStatusWarning(AutoSavePausedNote);
                    ShowStatus($"Saved automatically at {DateTime.Now:t}");
                }
                break;
            case ProjectWriteOutcome.ChangedOutside:
                {
                    // A changed and a gone file share one outcome; gone (no stamp read) only
                    // selects the wording, and both pause autosave through NoteChangedOutside.
                    var gone = result.Stamp is null;
                    AppLog.Warn(gone
                        ? $"Auto-save refused: {path} is gone (moved, renamed or deleted outside SelsaRel)"
                        : $"Auto-save refused: {path} changed outside SelsaRel " +
                        $"(expected {_projectFileStamp?.ToString() ?? "unknown"}, " +
                        $"found {result.Stamp})");
                    if (onCurrent)
                    {
                        _saveScheduler.NoteChangedOutside();
                        ShowStatusWarning(gone
                            ? $"{file} was moved or deleted outside SelsaRel; auto-save paused. {SaveHint} writes it again."
                            : $"{file} was changed outside SelsaRel; auto-save paused. {SaveHint} overwrites it.",
                            AutoSavePausedNote);
                    }
                    break;
                }
            case ProjectWriteOutcome.Failed:
                AppLog.Warn($"Auto-save to {path} failed after {result.Attempts} attempt(s)", result.Error);
                if (onCurrent)
                {
                    // The warning appears only when the scheduler returns true for this failure,
                    // with IsSevere passed in; the hint depends on whether a recovery copy is
                    // kept.
                    if (_saveScheduler.NoteAutoSaveFailed(Now, result.IsSevere))
                    {
                        var recoveryHint = IsRecoveryCopyOn
                            ? "Your changes are in the recovery copy."
                            : $"{SaveHint} to keep your changes.";
                        ShowStatusWarning($"Auto-save failed: {result.Reason}. {recoveryHint}", AutoSaveFailedNote);
                    }
                }
                break;
            // Any other outcome logs nothing and, for the current session, reports the dropped
            // revision to the scheduler.
            default:
                if (onCurrent)
                    _saveScheduler.NoteSaveDropped(result.Revision);
                break;
        }
    }

    /// <summary>The new-project dialog: confirm on unsaved changes, then the fresh session
    /// and the optional Settings editor.</summary>
    private async Task NewProjectAsync(ProjectMode? mode = null)
    {
        // Returns before the dialog opens, so a busy operation is never interrupted.
        if (IsBusy)
            return;
        // An explicit mode argument overrides the stored default mode.
        var defaults = NewProjectSetup.Default(Settings.EffectiveDefaultOutputFolder) with
        {
            Mode = mode ?? Settings.NewProjectMode,
        };
        var choice = Dialogs.ShowNewProject(Owner, defaults);
        if (choice is null)
            return;
        // The dialog runs first, so cancelling it never prompts about unsaved changes.
        if (!await ConfirmDiscardChangesAsync())
            return;
        // The chosen mode becomes the next default; settings are saved only when it changed.
        if (Settings.NewProjectMode != choice.Setup.Mode)
        {
            Settings.NewProjectMode = choice.Setup.Mode;
            SaveSettings();
        }
        // Order matters: the discard is committed, pending writes finish and the lock is released
        // before the new session replaces the old one.
        await CommitDiscardAsync();
        await FinishProjectWritesAsync();
        ReleaseProjectLock();
        AttachSession(NewUntitledSession(choice.Setup), new HashSet<int>());
        using (BeginBusy("Closing project…"))
            await ResetSourcesAsync();
        var splitName = choice.Setup.Mode is ProjectMode.SplitName;
        ShowStatus(splitName ? "New Split & Name project" : "New project");
        // Split & Name projects open their own export settings; other modes open the Numbering
        // tab.
        if (choice.OpenProductionSettings && splitName)
            EditSplitNameExportSettings();
        else if (choice.OpenProductionSettings)
            EditProductionSettings(ProductionSettingsTab.Numbering);
    }
}
