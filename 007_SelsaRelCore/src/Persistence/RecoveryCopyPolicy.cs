/*
 * Chooses, for each recovery-copy write, between the folder the settings name and the project's
 * profile copy. It also records what happened, so later plans adapt. The shell calls Plan before a
 * write and NoteWritten after it succeeds. A plain fallback failure redirects every project write
 * to the profile copy for RetryAfter. A RecoveryCopyInTheWayException holds back only that folder,
 * until Forget. Known collects copies from opening, emergency writes and successful writes, and
 * shrinks through NoteGone and DetachLocal. Folders are compared in the form FolderOf and
 * NormalizeFolder give, so the same folder spelled differently matches one entry.
 */
using System.IO;

namespace SelsaRel.Core.Persistence;

/// <summary>
/// Decides where the crash backup of one project goes, and remembers which
/// copies it knows of.
///
/// The recovery copy's job is to survive a hard power-off, so it may be kept
/// apart from the project's own folder: `RecoveryCopies` knows where a copy goes
/// and nothing else; this policy remembers which ones exist and what to do when
/// a write to the chosen folder fails.
///
/// One project: the shell holds one for the document it has open. Not
/// thread-safe; call it from wherever the document lives.
/// </summary>
public sealed class RecoveryCopyPolicy
{
    /// <summary>How long a run of redirected writes stays redirected before the
    /// next one tries the chosen folder again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>Paths compare the way the file system they describe compares them.</summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase
                                    : StringComparer.Ordinal;

    private readonly AppSettings _settings;
    /// <summary>
    /// Shares its timeline with SaveScheduler; only comparisons and sums against its readings are
    /// used, so RetryAfter stamps stay on that clock.
    /// </summary>
    private readonly Func<TimeSpan> _clock;
    /// <summary>
    /// When set, this is the moment the redirect lapses. IsRedirected compares against it, so an
    /// expired stamp needs no clearing. Only SettingsChanged, Forget or a write at the chosen place
    /// set it back to null.
    /// </summary>
    private TimeSpan? _redirectedUntil;
    /// <summary>
    /// Uses PathComparer, so on Windows two spellings that differ only by case count once.
    /// </summary>
    private readonly HashSet<string> _known = new(PathComparer);
    /// <summary>
    /// Holds normalized folders that opening could not look in. A plan to such a folder is marked,
    /// and the first successful write there removes it and reports that it was the first.
    /// </summary>
    private readonly HashSet<string> _uncheckedFolders = new(PathComparer);
    /// <summary>
    /// Holds folders blocked by something in the way. Plans send their writes to the profile copy
    /// until Forget clears the set; no time limit applies.
    /// </summary>
    private readonly HashSet<string> _heldBackFolders = new(PathComparer);

    /// <param name="settings">The settings the location comes from; read on every plan.</param>
    /// <param name="clock">The monotonic clock `SaveScheduler` uses — timestamps travel between them.</param>
    public RecoveryCopyPolicy(AppSettings settings, Func<TimeSpan> clock)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(clock);
        _settings = settings;
        _clock = clock;
    }

    /// <summary>Every copy the policy knows about — the ones that were found on disk and
    /// the ones it wrote. Whether each still exists on disk is the caller's business.</summary>
    public IReadOnlyCollection<string> Known => _known;

    /// <summary>Whether writes currently go to the project's profile copy instead of the
    /// chosen folder, because a write there failed less than `RetryAfter` ago.</summary>
    public bool IsRedirected
    {
        // Example: a fallback at 10 minutes on the clock stamps 15 minutes. At 14:59 this is true,
        // and at 15:00 it is false without any call.
        get => _redirectedUntil is { } until && _clock() < until;
    }

    /// <summary>A different project (or none) is open: what it knew before does not apply.</summary>
    public void Forget()
    {
        // Clears all four kinds of state together; keeping any one would carry a folder hold or a
        // redirect over to the next project.
        _known.Clear();
        _uncheckedFolders.Clear();
        _heldBackFolders.Clear();
        _redirectedUntil = null;
    }

    /// <summary>The settings changed: a redirect is lifted now, not at its stamp.</summary>
    public void SettingsChanged()
    {
        // Known copies and folder holds are kept. Only the timed redirect goes, so the next plan
        // tries the chosen folder at once.
        _redirectedUntil = null;
    }

    /// <summary>What opening found: which copies exist and which folders were not
    /// looked in (`Copies`), so the menu and the next save can work from them rather
    /// than from another walk of the disk.</summary>
    public void NoteOpened(
        IEnumerable<string> copies,
        IEnumerable<string> unreachableFolders)
    {
        foreach (var copy in copies) { _known.Add(copy); }
        foreach (var folder in unreachableFolders)
        {
            // Folders are stored in the same normalized form FolderOf produces, so Plan and
            // NoteWritten find them. A folder that does not normalize is dropped.
            if (RecoveryCopies.NormalizeFolder(folder) is { } normalized) { _uncheckedFolders.Add(normalized); }
        }
    }

    /// <summary>A copy was written by the fallback writer: remember it.</summary>
    public void NoteEmergencyCopy(string written)
    {
        _known.Add(written);
    }

    /// <summary>Where the next write of this project should go, or nothing to write at
    /// all (the setting is off).</summary>
    /// <param name="projectPath">The project's file, or null for an untitled document whose
    /// recovery copy is `untitledPath`.</param>
    /// <param name="untitledPath">The one untitled copy, when there is no project.</param>
    /// <param name="basedOn">The project file, as the shell last saw it; handed to the
    /// target so the write knows what it is a copy of.</param>
    public RecoveryCopyPlan? Plan(string? projectPath, string untitledPath, ProjectFileStamp? basedOn = null)
    {
        var location = _settings.RecoveryCopyLocation;
        // Off writes nothing, not even the untitled copy.
        if (location == RecoveryCopyLocation.Off) { return null; }
        if (projectPath is null)
        {
            // An untitled document always goes to untitledPath, whatever the location or any
            // redirect. It carries no project path, and NoteWritten uses that to skip all
            // bookkeeping.
            return new(new RecoveryCopyTarget(untitledPath, null, false), false);
        }
        var projectTarget = RecoveryCopies.ProfilePathFor(projectPath);
        // When the setting yields no path, the profile copy stands in, and the next test then
        // treats it like Reserve.
        var target = RecoveryCopies.PathFor(projectPath, location, _settings.RecoveryCopyFolder) ?? projectTarget;
        // Reserve, or a chosen path that is the profile copy anyway, needs no folder checks and is
        // never flagged as diverted.
        if (location is RecoveryCopyLocation.Reserve || PathComparer.Equals(target, projectTarget))
        {
            return new(new RecoveryCopyTarget(projectTarget, projectPath, false, null, basedOn), false);
        }
        var folder = FolderOf(target);
        // A timed redirect applies to every folder and a hold only to its own. Either way the
        // write lands in the profile copy and the plan's flag is true.
        if (IsRedirected || _heldBackFolders.Contains(folder))
        {
            return new(new RecoveryCopyTarget(projectTarget, projectPath, false, null, basedOn), true);
        }
        // Only this case passes the profile path next to the chosen one, along with whether
        // opening failed to look in this folder.
        return new(new RecoveryCopyTarget(target, projectPath, true, projectTarget, basedOn, _uncheckedFolders.Contains(folder)), false);
    }


    /// <summary>
    /// Called after a write succeeds: remembers the path and tells the policy whether
    /// this write marks the end of a run, then reports what the window needs to know for
    /// the status bar, the log, and its one announcement about where the copies are.
    /// </summary>
    /// <param name="plan">The plan that was executed.</param>
    /// <param name="written">The file that was written.</param>
    /// <param name="fallbackCause">The write error that caused a fallback, or null.</param>
    public RecoveryCopyReport NoteWritten(RecoveryCopyPlan plan, string written, Exception? fallbackCause)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(written);
        // An untitled write is not added to Known and changes no redirect or hold.
        if (plan.Target.ProjectPath is null)
        {
            return new(RecoveryCopyLanding.Untitled, Array.Empty<string>(), false);
        }
        _known.Add(written);
        // Checked before the general failure case, so an in-the-way error holds that folder back
        // with no time limit instead of starting a RetryAfter redirect.
        if (fallbackCause is RecoveryCopyInTheWayException inTheWay)
        {
            // Something is in the way of the requested folder: this run is held
            // back from that folder, so autosave doesn't retry it on every tick.
            _heldBackFolders.Add(FolderOf(plan.Target.Path));
            // The folder no longer waits on a first write, so a later success there is not
            // announced as the first.
            _uncheckedFolders.Remove(FolderOf(plan.Target.Path));
            return new(RecoveryCopyLanding.HeldBack, Array.Empty<string>(), false, inTheWay);
        }
        if (fallbackCause is not null)
        {
            // Every project write is redirected for RetryAfter from now. A later successful write
            // at the chosen place clears it early.
            _redirectedUntil = _clock() + RetryAfter;
            return new(RecoveryCopyLanding.Redirected, Array.Empty<string>(), false);
        }
        if (plan.Diverted)
        {
            // A diverted success leaves the redirect and the holds as they were, so the chosen
            // folder is not retried before its time.
            return new(RecoveryCopyLanding.Diverted, Array.Empty<string>(), false);
        }
        // A success at the chosen place ends any redirect.
        _redirectedUntil = null;
        // True only when opening could not look in this folder and this is the first write there
        // since. The list that follows holds every other known copy, without the one just written.
        var first = _uncheckedFolders.Remove(FolderOf(written));
        return new(RecoveryCopyLanding.AtChosenPlace, _known.Where(path => !PathComparer.Equals(path, written)).ToList(), first);
    }

    /// <summary>Forgets the given copies and returns the ones still known, for the
    /// caller to hand to the menu.</summary>
    public List<string> DetachLocal(IEnumerable<string> local)
    {
        // Returns a new list, so later changes to Known do not reach the caller.
        _known.ExceptWith(local);
        return [.. _known];
    }

    /// <summary>The shell found a copy missing: forget it.</summary>
    public void NoteGone(string path)
    {
        // Removal uses PathComparer, so on Windows a path cased differently still matches.
        _known.Remove(path);
    }

    private static string FolderOf(string path)
    {
        // Resolves relative parts first. If normalization gives null, the raw directory name is
        // used; for a root path with no parent, the path itself.
        var full = Path.GetFullPath(path);
        return RecoveryCopies.NormalizeFolder(Path.GetDirectoryName(full)) ?? Path.GetDirectoryName(path) ?? path;
    }
}
