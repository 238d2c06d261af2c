/*
 * Exercises saving and recovery. AppSettingsStore round-trips the application settings and falls
 * back to defaults when the file can't be read. ProjectWriteQueue writes manual saves, autosaves
 * and recovery copies, and refuses an autosave over a file changed elsewhere. SaveScheduler
 * decides when an autosave is due, and RecoveryCopies finds, offers and settles copies of a
 * project. The constructor points the settings and recovery profile folders into a per-test
 * temporary folder, and Dispose resets them to null and deletes that folder.
 */
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Persistence;

namespace SelsaRel.Tests.Core;

/// <summary>Settings and recovery copies use process-wide folders, so these run one at a time.</summary>
[Collection(nameof(SettingsAndSavingTests))]
public sealed class SettingsAndSavingTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test instance; every path the tests use is built inside
    /// it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selsarel-saving-").FullName;

    public SettingsAndSavingTests()
    {
        AppSettingsStore.FolderOverride = Path.Combine(_dir, "profile");
        RecoveryCopies.ProfileFolderOverride = Path.Combine(_dir, "recovery");
    }

    public void Dispose()
    {
        AppSettingsStore.FolderOverride = null;
        RecoveryCopies.ProfileFolderOverride = null;
        // The recursive delete removes the settings, projects and copies the test wrote.
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// A single four-page source with a document break on its first page, used as the starting
    /// state for the saving tests.
    /// </summary>
    private static ProjectSession Session()
    {
        var session = new ProjectSession();
        session.AddSource("/in/a.pdf", 4, 100, DateTime.UtcNow, null, breakAtFirstPage: true);
        return session;
    }

    [Fact]
    public void SavedSettingsLoadBackAndACorruptFileLoadsAsDefaults()
    {
        var folder = Path.Combine(_dir, "copies");
        var settings = new AppSettings
        {
            RecoveryCopyLocation = RecoveryCopyLocation.Folder,
            RecoveryCopyFolder = folder,
            RecoveryCopyFolderHistory = [folder, Path.Combine(_dir, "older")],
            Zoom = ZoomMode.Custom,
            NewProjectMode = ProjectMode.SplitName,
            HiddenPagesColumns = ["Note"],
            LastUpdateCheckUtc = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc),
        };
        AppSettingsStore.Save(settings);

        var loaded = AppSettingsStore.Load();
        Assert.Equal((RecoveryCopyLocation.Folder, folder, ZoomMode.Custom, ProjectMode.SplitName),
            (loaded.RecoveryCopyLocation, loaded.RecoveryCopyFolder, loaded.Zoom, loaded.NewProjectMode));
        // The history drops the current folder when it is read.
        Assert.Equal([Path.Combine(_dir, "older")], loaded.RecoveryCopyFolderHistory);
        Assert.Equal(["Note"], loaded.HiddenPagesColumns);
        Assert.Equal(settings.LastUpdateCheckUtc, loaded.LastUpdateCheckUtc);

        // Writes truncated JSON straight to the settings path. TryReadCurrent reports it as
        // unreadable by returning null, and Load returns a default AppSettings.
        File.WriteAllText(AppSettingsStore.SettingsPath, "{ \"Zoom\": ");
        Assert.Null(AppSettingsStore.TryReadCurrent());
        Assert.Equal(new AppSettings().Zoom, AppSettingsStore.Load().Zoom);
    }

    [Fact]
    public async Task QueueWritesSaveAutosaveAndRecoveryCopyWhereTheyBelong()
    {
        var session = Session();
        var project = Path.Combine(_dir, "case.unitize");
        var queue = new ProjectWriteQueue();

        // A manual save passes no expected stamp; the returned stamp describes the file as written
        // and is handed to the next save.
        var saved = await queue.SaveAsync(ProjectState.Capture(session), project, ProjectSaveKind.Manual);
        Assert.Equal(ProjectWriteOutcome.Written, saved.Outcome);

        session.SetBreak(2, BreakType.Document);
        // The autosave passes saved.Stamp as the state it expects on disk; the file hasn't changed
        // since, so the write goes ahead.
        var auto = await queue.SaveAsync(ProjectState.Capture(session), project, ProjectSaveKind.Auto, saved.Stamp);
        Assert.Equal(ProjectWriteOutcome.Written, auto.Outcome);
        // Reloading finds two document breaks: page 0 from breakAtFirstPage and page 2 set just
        // above.
        Assert.Equal(2, ProjectSerializer.Load(project).Pages.Count(p => p.Break == BreakType.Document));

        var settings = new AppSettings { RecoveryCopyLocation = RecoveryCopyLocation.Folder, RecoveryCopyFolder = Directory.CreateDirectory(Path.Combine(_dir, "copies")).FullName };
        // With the Folder location, the plan targets FolderPathFor the project in the chosen
        // folder rather than the untitled path; the policy is given a delegate returning
        // TimeSpan.Zero.
        var plan = new RecoveryCopyPolicy(settings, () => TimeSpan.Zero).Plan(project, Path.Combine(_dir, "untitled.unitize"), auto.Stamp)!;
        Assert.Equal(RecoveryCopies.FolderPathFor(project, settings.RecoveryCopyFolder), plan.Target.Path);
        // Flagging after planning shows the copy records the state captured when it is written,
        // not when it was planned.
        session.SetFlagged([3], true);
        var copy = await queue.WriteRecoveryAsync(ProjectState.Capture(session), plan.Target);
        Assert.Equal((ProjectWriteOutcome.Written, plan.Target.Path), (copy.Outcome, copy.WrittenTo));
        // The copy remembers the full path of the project it belongs to.
        Assert.Equal(Path.GetFullPath(project), ProjectSerializer.ReadRecoveryOf(plan.Target.Path));
        Assert.True(ProjectSerializer.Load(plan.Target.Path).Pages[3].Flagged);

        // Off writes no copy at all.
        settings.RecoveryCopyLocation = RecoveryCopyLocation.Off;
        Assert.Null(new RecoveryCopyPolicy(settings, () => TimeSpan.Zero).Plan(project, "u"));
    }

    [Fact]
    public async Task AutosaveOverAFileChangedOnDiskLeavesItAlone()
    {
        var session = Session();
        var project = Path.Combine(_dir, "case.unitize");
        var queue = new ProjectWriteQueue();
        var saved = await queue.SaveAsync(ProjectState.Capture(session), project, ProjectSaveKind.Manual);

        // Appending text changes the file on disk, so it no longer matches saved.Stamp.
        File.AppendAllText(project, "\n// edited elsewhere\n");
        var changed = File.ReadAllText(project);
        session.SetExcluded([1], true);
        // The autosave carries the stale stamp and is refused as ChangedOutside, and the file
        // keeps the outside edit.
        var auto = await queue.SaveAsync(ProjectState.Capture(session), project, ProjectSaveKind.Auto, saved.Stamp);
        Assert.Equal(ProjectWriteOutcome.ChangedOutside, auto.Outcome);
        Assert.Equal(changed, File.ReadAllText(project));
    }

    [Fact]
    public void SchedulerAsksForAnAutosaveOnlyWhenDueIdleAndFree()
    {
        // Five-minute interval, then Reset(0) and a change noted at time zero, so the autosave
        // first becomes due after 300 seconds.
        var scheduler = new SaveScheduler { AutoSaveEnabled = true, AutoSaveInterval = TimeSpan.FromMinutes(5) };
        scheduler.Reset(0);
        scheduler.NoteChange(TimeSpan.Zero);
        // Builds the conditions the scheduler reads. Revision 3 against saved revision 0 means
        // there are unsaved changes, and only the clock, Busy and the last input time vary between
        // calls.
        SaveConditions At(int seconds, bool busy = false, int? input = null) => new()
        {
            Now = TimeSpan.FromSeconds(seconds), Revision = 3, SavedRevision = 0, HasPages = true, HasFile = true,
            HoldsLock = true, Busy = busy, Modal = false, DiscardPending = false,
            LastInput = input is { } i ? TimeSpan.FromSeconds(i) : null, AutoSaveWriting = false, RecoveryWriting = false,
        };

        // At 60 seconds the 300-second interval has not yet passed.
        Assert.Equal((false, AutoSaveHold.NotDue), (scheduler.Decide(At(60)).AutoSave, scheduler.Decide(At(60)).Hold));
        Assert.Equal(AutoSaveHold.Busy, scheduler.Decide(At(301, busy: true)).Hold);
        // Input one second before the decision holds the autosave as Typing.
        Assert.Equal(AutoSaveHold.Typing, scheduler.Decide(At(301, input: 300)).Hold);
        var due = scheduler.Decide(At(301));
        // At 301 seconds, idle and not busy, the scheduler asks for an autosave and a recovery
        // copy together.
        Assert.Equal((true, AutoSaveHold.None, true), (due.AutoSave, due.Hold, due.WriteRecovery));

        scheduler.NoteAutoSaveFailed(TimeSpan.FromSeconds(301), severe: false);
        // A non-severe failure at 301 seconds pauses autosaving, and the pause is still in force
        // 19 seconds later.
        Assert.Equal(AutoSaveHold.Paused, scheduler.Decide(At(320)).Hold);
        scheduler.NoteChangedOutside();
        Assert.Equal(AutoSaveHold.ChangedOutside, scheduler.Decide(At(1000)).Hold);
        scheduler.AutoSaveEnabled = false;
        // With autosave turned off the hold is Off even though the outside change is still noted,
        // so Off takes precedence over ChangedOutside.
        Assert.Equal((false, AutoSaveHold.Off), (scheduler.Decide(At(1000)).AutoSave, scheduler.Decide(At(1000)).Hold));
    }

    [Fact]
    public async Task NewerRecoveryCopyIsOfferedAndRemovedWhenDeclined()
    {
        var session = Session();
        var project = Path.Combine(_dir, "case.unitize");
        var queue = new ProjectWriteQueue();
        var saved = await queue.SaveAsync(ProjectState.Capture(session), project, ProjectSaveKind.Manual);
        var folder = Path.Combine(_dir, "copies");
        session.SetBreak(1, BreakType.Attachment);
        var copyPath = RecoveryCopies.FolderPathFor(project, folder);
        // The copy's BasedOn is the manual save's stamp, which ChooseOffer later compares with the
        // file on disk.
        await queue.WriteRecoveryAsync(ProjectState.Capture(session), new RecoveryCopyTarget(copyPath, project, BasedOn: saved.Stamp));

        // A folder that doesn't exist is searched without error and contributes no copies.
        var found = RecoveryCopies.Find(project, [folder, Path.Combine(_dir, "missing")]);
        var copy = Assert.Single(found.Copies);
        Assert.Equal(copyPath, copy.Path);
        // The project file still matches the copy's BasedOn stamp, so the copy is offered.
        var offer = RecoveryCopies.ChooseOffer(found.Copies, ProjectFileStamp.TryRead(project));
        Assert.Same(copy, offer.Offer);

        // Declining puts every copy in the discard list; Recovered, checked next, keeps the copy
        // instead.
        var (discard, keep) = RecoveryCopies.Settle(found.Copies, offer, RecoveryAnswer.Declined);
        Assert.Equal([copy], discard);
        Assert.Empty(keep);
        Assert.Equal([copy], RecoveryCopies.Settle(found.Copies, offer, RecoveryAnswer.Recovered).Keep);
        foreach (var old in discard)
            await queue.DeleteRecoveryAsync(old.Path, session, session.Revision);
        Assert.False(File.Exists(copyPath));
        Assert.Empty(RecoveryCopies.Find(project, [folder]).Copies);

        // Once the project is saved again, a copy based on the earlier file is no longer offered.
        await queue.WriteRecoveryAsync(ProjectState.Capture(session), new RecoveryCopyTarget(copyPath, project, BasedOn: saved.Stamp));
        session.SetBreak(2, BreakType.Attachment);
        await queue.SaveAsync(ProjectState.Capture(session), project, ProjectSaveKind.Manual);
        // The copy's BasedOn stamp no longer matches the re-saved file, so nothing is offered.
        Assert.Null(RecoveryCopies.ChooseOffer(RecoveryCopies.Find(project, [folder]).Copies, ProjectFileStamp.TryRead(project)).Offer);
    }
}
