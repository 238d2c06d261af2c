/*
 * Every copy path comes from one naming rule, FileNameFor, which joins a trimmed project name with
 * a short hash key of the normalized project path, and PathFor picks which of three folders that
 * name goes in. Find reads the next-to-project and profile copies directly. It then gives each
 * chosen folder its own task and waits for all of them under one shared timeout, returning copies
 * newest first along with the folders that stayed silent. That list feeds ChooseOffer, and its
 * answer, with the user's reply, feeds Settle, which splits the copies into discard and keep. The
 * remaining helpers normalize, validate, probe and remember recovery folders, merge a settings
 * collision, and phrase locations and intervals; the only shared state is the two test hooks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SelsaRel.Core.Persistence;

/// <summary>
/// Where recovery copies live and how the project lined up with them.
///
/// A copy can sit in a profile folder on this machine, in a folder of your
/// choosing, or next to the project file. Find reads all of them because a
/// setting only stores the last folder chosen.
///
/// Every chosen folder is checked <b>against the clock</b>: the look goes out
/// on its own task and carries a timeout, so a drive that answers slowly costs
/// the caller seconds rather than minutes. A folder that does not answer in that
/// time is reported back to the caller.
/// </summary>
public static class RecoveryCopies
{
    /// <summary>Recovery copies carry their own extension.</summary>
    public const string Extension = ".unitize.autosave";

    /// <summary>How many distinct recovery folders are remembered for Browse.</summary>
    public const int MaxFolderHistory = 5;

    /// <summary>
    /// Longest project name kept in a copy's file name; the key and extension are added after it,
    /// so two long names sharing their first 60 characters still differ by key.
    /// </summary>
    private const int MaxNameLength = 60;

    /// <summary>
    /// How long any single chosen folder gets to answer during Find. Generous enough
    /// for a local volume that is slow to spin up, short enough that a dead share
    /// costs seconds rather than the length of a platform timeout.
    /// </summary>
    public static readonly TimeSpan FolderProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>How long reading a project's <i>BasedOn</i> stamp may take.</summary>
    public static readonly TimeSpan StampReadTimeout = TimeSpan.FromSeconds(1);

    /// <summary>Shown for the default location.</summary>
    public const string ProfileFolderDisplay = @"%LOCALAPPDATA%\SelsaRel\recovery";

    /// <summary>Test-only seam so Find can be exercised without touching the real profile.</summary>
    internal static string? ProfileFolderOverride { get; set; }

    /// <summary>
    /// Test-only hook fired on the worker task before each chosen folder is touched.
    /// It lets a test hold one recovery folder still long enough to prove the others
    /// do not queue up behind it.
    /// </summary>
    internal static Action<string>? BeforeFolderLook { get; set; }

    /// <summary>
    /// Where copies land when no folder is chosen: the local, not roaming,
    /// application data folder.
    /// </summary>
    public static string ProfileFolder => ProfileFolderOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelsaRel", "recovery");

    /// <summary>
    /// The identity used for hashing and comparing projects is the full path upper-cased with the
    /// invariant culture, so "c:\work\plan.x" and "C:\Work\Plan.x" give the same string. A null or
    /// blank path throws here, and GetFullPath can throw for a malformed one.
    /// </summary>
    public static string NormalizeProjectPath(string projectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        return Path.GetFullPath(projectPath).ToUpperInvariant();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the normalized path with SHA-256 and keeps only the first 4 bytes
    /// as eight lowercase hex characters, so the key is stable across runs and letter case but can
    /// repeat for two projects; TryGet's header check guards that case.
    /// </summary>
    public static string KeyOf(string projectPath)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeProjectPath(projectPath))), 0, 4);

    /// <summary>Bare file name, for the various folder options.</summary>
    public static string FileNameFor(string projectPath)
    {
        // A name that trims to nothing falls back to "project", and TrimEnd after truncation keeps
        // a cut from leaving a space before the dash. For C:\work\Plan.unitize the result is
        // "Plan-", then the eight-character key, then the extension.
        var name = Path.GetFileNameWithoutExtension(Path.GetFullPath(projectPath)).Trim();
        if (name.Length == 0) name = "project";
        if (name.Length > MaxNameLength) name = name[..MaxNameLength].TrimEnd();
        return $"{name}-{KeyOf(projectPath)}{Extension}";
    }

    public static string ProfilePathFor(string projectPath)
        => Path.Combine(ProfileFolder, FileNameFor(projectPath));

    /// <summary>The copy's path next to the project, from the serializer's naming rule.</summary>
    public static string NextToProjectPathFor(string projectPath)
        => ProjectSerializer.GetAutosavePath(Path.GetFullPath(projectPath));

    /// <summary>The chosen recovery folder, with the key that keeps two projects named the same apart.</summary>
    public static string FolderPathFor(string projectPath, string folder)
        => Path.Combine(folder, FileNameFor(projectPath));

    /// <summary>
    /// Where a copy for <paramref name="projectPath"/> lands under
    /// <paramref name="location"/>; <c>null</c> when it lands nowhere. <see cref="RecoveryCopyLocation.Folder"/>
    /// with a folder that is not a full path resolves to the profile.
    /// </summary>
    public static string? PathFor(string projectPath, RecoveryCopyLocation location, string folder) => location switch
    {
        RecoveryCopyLocation.Off => null,
        RecoveryCopyLocation.NextToProject => NextToProjectPathFor(projectPath),
        RecoveryCopyLocation.Folder when NormalizeFolder(folder) is { } chosen => FolderPathFor(projectPath, chosen),
        _ => ProfilePathFor(projectPath),
    };

    /// <summary>The next-to-project and profile locations for a project.</summary>
    public static IReadOnlyList<string> LocalPathsFor(string projectPath)
        => [NextToProjectPathFor(projectPath), ProfilePathFor(projectPath)];

    /// <summary>
    /// Every chosen folder worth looking in: the current choice first, then the
    /// ones remembered before it.
    /// </summary>
    public static IEnumerable<string> FoldersOf(AppSettings? settings)
    {
        // Null settings give nothing to search. The current folder goes first even when blank,
        // because Find drops every entry NormalizeFolder rejects.
        if (settings is null)
            return [];

        return [settings.RecoveryCopyFolder, .. settings.RecoveryCopyFolderHistory ?? []];
    }

    /// <summary>
    /// Every verified copy for a project, newest first, plus the chosen folders
    /// that did not answer within <paramref name="folderTimeout"/>. Each listed
    /// folder is asked on its own task: one wedged folder costs the survey the
    /// bound, not the bound times the folder count, and a folder whose look
    /// faults fails on its own.
    /// </summary>
    public static RecoveryCopySearch Find(string projectPath, IEnumerable<string> folders,
        TimeSpan? folderTimeout = null)
    {
        // The next-to-project copy is read with no project check (null second argument), while the
        // profile copy must name this project in its header; both are read on the calling thread,
        // outside the timeout that chosen folders get.
        var found = new List<RecoveryCopy>();
        if (TryGet(NextToProjectPathFor(projectPath), null) is { } nextTo)
            found.Add(nextTo);
        if (TryGet(ProfilePathFor(projectPath), projectPath) is { } legacy)
            found.Add(legacy);

        // Each entry pairs the normalized folder with its running look, so a look that misses the
        // timeout can be reported by folder.
        var attempts = new List<(string Folder, Task<RecoveryCopy?> Probe)>();
        // Dedupe resolved folder identities rather than the raw setting strings,
        // so the profile folder is never probed a second time.
        var counted = new HashSet<string>(PathComparer)
        {
            NormalizeFolder(ProfileFolder) ?? ProfileFolder,
        };
        foreach (var folder in folders ?? [])
        {
            // A folder that is not a full path, or that resolves to one already counted, profile
            // included, is skipped; with PathComparer ignoring case on Windows, "D:\Rec\" and
            // "d:\rec" are looked in once.
            if (NormalizeFolder(folder) is not { } chosen || !counted.Add(chosen))
                continue;
            var inFolder = FolderPathFor(projectPath, chosen);
            // Its own task, so a drive that stops answering costs this survey the
            // timeout — not the timeout times every folder standing in line behind
            // it.
            attempts.Add((chosen, Task.Run(() =>
            {
                // Runs on the worker task, so a hook that blocks holds back only this folder's
                // look.
                BeforeFolderLook?.Invoke(chosen);
                return TryGet(inFolder, projectPath);
            })));
        }

        var slow = new List<string>();
        if (attempts.Count > 0)
        {
            try
            {
                // Returns when every look has finished or the single shared timeout has passed,
                // whichever comes first; three folders, one of them hung, cost about three seconds
                // in all, not nine. Looks still running are not cancelled and carry on in the
                // background.
                Task.WaitAll([.. attempts.Select(a => a.Probe)], folderTimeout ?? FolderProbeTimeout);
            }
            catch (AggregateException)
            {
                // An individual folder faulted; each folder's result is read on
                // its own below.
            }

            foreach (var (folder, probe) in attempts)
            {
                // A look still running counts as slow; a faulted one counts as neither slow nor
                // found; a completed one that returned null simply had no copy.
                if (!probe.IsCompleted)
                    slow.Add(folder);
                else if (probe.IsCompletedSuccessfully && probe.Result is { } copy)
                    found.Add(copy);
            }
        }

        // List.Sort is not stable, so copies with equal WrittenUtc have no guaranteed order.
        found.Sort((a, b) => b.WrittenUtc.CompareTo(a.WrittenUtc));
        return new RecoveryCopySearch(found, slow);
    }

    /// <summary>
    /// The first of the copies that holds unsaved work, plus every other copy
    /// standing behind it; no offer and nothing behind it when none does.
    /// </summary>
    public static RecoveryOffer ChooseOffer(IReadOnlyList<RecoveryCopy> copies, ProjectFileStamp? projectFile)
    {
        ArgumentNullException.ThrowIfNull(copies);
        // The first qualifying copy in list order wins, so with Find's newest-first order the
        // offer is the newest copy holding unsaved work. Every other copy, including newer ones
        // that hold none, goes into Older.
        var offer = copies.FirstOrDefault(copy => HoldsUnsavedWork(copy, projectFile));
        return offer is null
            ? new RecoveryOffer(null, [])
            : new RecoveryOffer(offer, [.. copies.Where(copy => copy != offer)]);
    }

    /// <summary>
    /// Does this copy hold work the project file does not. When both the copy's
    /// <c>BasedOn</c> stamp and the project's stamp are known, the copy holds work
    /// if it was built on the file as it stands; otherwise it holds work when it
    /// was written after the project file.
    /// </summary>
    public static bool HoldsUnsavedWork(RecoveryCopy copy, ProjectFileStamp? projectFile)
    {
        ArgumentNullException.ThrowIfNull(copy);
        // With both stamps only equality matters: a copy built on the file as it stands holds work
        // beyond it, while one built on another version is never offered, however new. Without
        // both, times decide, and a missing project stamp compares against DateTime.MinValue, so
        // any copy counts.
        return copy.BasedOn is { } basedOn && projectFile is { } now
            ? basedOn == now
            : copy.LastWriteTimeUtc > (projectFile?.LastWriteTimeUtc ?? DateTime.MinValue);
    }

    /// <summary>
    /// What remains after the person has answered — <paramref name="found"/> is
    /// what Find returned, <paramref name="offer"/> is <see cref="ChooseOffer"/>'s
    /// answer, and <paramref name="answer"/> decides both:
    /// <see cref="RecoveryAnswer.Recovered"/> discards the copies behind the one
    /// restored from, <see cref="RecoveryAnswer.Declined"/> discards the offer and
    /// everything behind it, and any other answer discards nothing. <c>Keep</c> is
    /// every found copy not discarded, compared as the exact objects.
    /// </summary>
    public static (IReadOnlyList<RecoveryCopy> Discard, IReadOnlyList<RecoveryCopy> Keep) Settle(
        IReadOnlyList<RecoveryCopy> found, RecoveryOffer offer, RecoveryAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(offer);

        // For found [A,B,C] with offer B and Older [A,C], Recovered discards A and C and keeps B,
        // Declined discards all three, and any other answer, or an offer of null, discards
        // nothing.
        IReadOnlyList<RecoveryCopy> discard = answer switch
        {
            RecoveryAnswer.Recovered when offer.Offer is not null => offer.Older,
            RecoveryAnswer.Declined when offer.Offer is { } declined => [declined, .. offer.Older],
            _ => Array.Empty<RecoveryCopy>(),
        };

        // Keep follows found's order and drops whatever Contains matches in discard under default
        // equality.
        return (discard, [.. found.Where(copy => !discard.Contains(copy))]);
    }

    private static RecoveryCopy? TryGet(string copyPath, string? projectPath)
    {
        try
        {
            var file = new FileInfo(copyPath);
            if (!file.Exists)
                return null;
            var header = ProjectSerializer.ReadRecoveryHeader(copyPath);
            // The project check runs only when both a project path and a header exist; a copy
            // whose header names another project is skipped, so two projects sharing a key never
            // pick up each other's copy.
            if (projectPath is not null && header is not null && !SameProject(header.RecoveryOf, projectPath))
                return null;
            return new RecoveryCopy(file.FullName, file.LastWriteTimeUtc, header);
        }
        // Every way reading a folder can fail: a vanished network share
        // (DirectoryNotFoundException subclasses IOException), one that refuses
        // access, or a name that cannot be used. A recovery copy is extra
        // safety, never a reason to refuse to reopen the project.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // An unreadable copy is treated like an absent one, so Find simply moves on to the
            // next location.
            return null;
        }
    }

    /// <summary>
    /// Whether two project paths name the same file, ignoring case, so a copy
    /// written under <c>C:\PROJECTS</c> still turns up for a project opened under
    /// <c>C:\projects</c>. The fold is invariant and explicitly upper. A path
    /// GetFullPath rejects compares verbatim, ignoring case.
    /// </summary>
    public static bool SameProject(string? a, string? b)
    {
        try
        {
            // A null becomes an empty string, which NormalizeProjectPath rejects, so any null
            // reaches the catch below, where two nulls are equal and a null against a path is not.
            return string.Equals(NormalizeProjectPath(a ?? string.Empty), NormalizeProjectPath(b ?? string.Empty), StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Whether two recovery folder strings name the same inventory.</summary>
    public static bool SameFolder(string? a, string? b)
        => PathComparer.Equals(NormalizeFolder(a) ?? "", NormalizeFolder(b) ?? "");

    /// <summary>The folder without a trailing separator, or <c>null</c> when it is not a folder.</summary>
    public static string? NormalizeFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;
        // Surrounding spaces are removed before the full-path test, so " D:\Recovery " is accepted
        // as D:\Recovery.
        var value = folder.Trim();
        // A drive-relative path ("E:foo") means a place that changes with the last
        // directory visited on that drive, and a working-directory-relative one
        // ("foo", ".\foo") changes with the process. A typed path must be a full
        // one, or Find and the writer could resolve to different places. Never
        // guess a root.
        if (!Path.IsPathFullyQualified(value))
            return null;
        try
        {
            // GetFullPath resolves "." and ".." segments, and the trailing separator is dropped
            // except at a root: "D:\Recovery\" becomes "D:\Recovery" while "D:\" stays as it is.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// <paramref name="history"/> normalized and bounded: blanks, duplicates of
    /// each other, and the current folder are dropped, and at most
    /// <see cref="MaxFolderHistory"/> remain, most recent first.
    /// </summary>
    public static List<string> NormalizeFolderHistory(IEnumerable<string> history, string? current)
    {
        // Seeding the set with the current folder drops it from the history, since the chosen
        // folder is already searched first.
        var keep = new HashSet<string>(PathComparer);
        var currentNormalized = NormalizeFolder(current);
        if (currentNormalized is not null)
            keep.Add(currentNormalized);

        var result = new List<string>();
        foreach (var entry in history ?? [])
        {
            // The cap is checked before each add, so at most MaxFolderHistory entries come back
            // and later valid ones are ignored.
            if (result.Count == MaxFolderHistory)
                break;
            // Blank entries, paths that are not full, and repeats under PathComparer are skipped.
            // On Windows, history ["D:\A\", "d:\a", "E:rel", "F:\B"] with current "F:\B" gives
            // ["D:\A"].
            if (NormalizeFolder(entry) is not { } normalized || !keep.Add(normalized))
                continue;
            result.Add(normalized);
        }
        return result;
    }

    /// <summary>
    /// The Browse promotion, written once: <paramref name="previous"/> joins the
    /// remembered folders, normalized and bounded exactly as when reading.
    /// </summary>
    public static List<string> RememberFolder(IEnumerable<string> history, string? previous, string? current)
        => NormalizeFolderHistory([previous, .. history ?? []], current);

    /// <summary>
    /// The choice to keep when a settings save collided with the file on disk: the
    /// one made here if the change happened here, otherwise whatever is now on
    /// disk — the other side's. Folder history keeps the other side's folder, then
    /// the winner's history, then the other side's, duplicates removed.
    /// </summary>
    public static (RecoveryCopyLocation Location, string Folder, List<string> History) MergeChoice(
        AppSettings mine, AppSettings? onDisk, bool changedHere)
    {
        ArgumentNullException.ThrowIfNull(mine);
        // The local choice wins when it was made here or nothing is on disk; in that second case
        // other is null and its null-conditional reads below add nothing.
        var winner = changedHere || onDisk is null ? mine : onDisk;
        var other = ReferenceEquals(winner, mine) ? onDisk : mine;
        var folder = NormalizeFolder(winner.RecoveryCopyFolder);
        // History order is the losing side's current folder, then the winner's history, then the
        // loser's, with the winner's folder excluded and the result capped like any history.
        var history = NormalizeFolderHistory(
            [other?.RecoveryCopyFolder, .. winner.RecoveryCopyFolderHistory ?? [], .. other?.RecoveryCopyFolderHistory ?? []],
            folder);
        return (winner.RecoveryCopyLocation, folder, history);
    }

    /// <summary>
    /// Why a typed folder can never work, or <c>null</c> when it is usable as
    /// typed. This answers only "can the setting be saved" — a folder that does
    /// not exist <i>yet</i> is usable.
    /// </summary>
    public static string? ValidateFolderText(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return "Choose a folder (Browse…), or pick another place.";
        // Blank text and text that is not a full path get separate messages; whether the folder
        // exists is left to CheckFolder.
        if (NormalizeFolder(folder) is null)
            return "Type the folder's full path, for example D:\\Recovery or \\\\server\\share\\Recovery.";
        return null;
    }

    /// <summary>
    /// Why a recovery folder cannot be kept (<c>null</c> when it can be). Checks
    /// the folder exists and proves a file can be written into it, because being
    /// writable is what copies need.
    /// </summary>
    public static string? CheckFolder(string folder)
    {
        var path = NormalizeFolder(folder);
        if (path is null)
            return "the folder isn't a full path";
        try
        {
            // A missing folder is reported before any write. The probe name carries the process id
            // and a fresh GUID so concurrent checks never collide, CreateNew fails rather than
            // overwrite a file, and DeleteOnClose removes it when the using scope ends.
            if (!Directory.Exists(path))
                return "the folder doesn't exist or can't be reached";
            // The probe file is created new and deletes itself on close.
            using var probe = new FileStream(
                Path.Combine(path, $".selsarel-probe-{Environment.ProcessId}-{Guid.NewGuid():N}.tmp"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Access refusal gets fixed wording rather than the exception's message.
            return "access is denied";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // Other failures pass their own message through, with trailing periods and spaces
            // trimmed so it reads inside a longer sentence.
            return ex.Message.TrimEnd('.', ' ');
        }
    }

    /// <summary>
    /// Whether <paramref name="folder"/> exists, or <c>null</c> when the answer
    /// does not come within <paramref name="timeout"/>. The probe runs on a task
    /// and is not cancelled. A probe that throws reads as a missing folder.
    /// </summary>
    public static bool? ProbeFolder(string folder, TimeSpan timeout)
    {
        try
        {
            var answer = Task.Run(() => Directory.Exists(folder));
            // Wait returns false on timeout, giving null while Directory.Exists keeps running; a
            // faulted task makes Wait throw AggregateException, which is read as a missing folder.
            return answer.Wait(timeout) ? answer.Result : null;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    /// <summary>
    /// Chosen-folder verdict: the answer, or <c>false</c> when the directory is
    /// missing or the probe timed out. Settings uses <see cref="ProbeFolder"/> so
    /// a timeout stays distinguishable from a missing folder.
    /// </summary>
    public static bool FolderAnswers(string folder, TimeSpan timeout)
        => ProbeFolder(folder, timeout) ?? false;

    /// <summary>
    /// The <b>BasedOn</b> stamp of a project file, read on a task under a timeout.
    /// <see langword="null"/> when the read does not finish in time, fails, or
    /// finds no stamp.
    /// </summary>
    public static ProjectFileStamp? ReadStampWithin(string path, TimeSpan timeout)
    {
        try
        {
            // Same pattern as ProbeFolder: null on timeout with the read left running, and a read
            // that faults is caught and reported as no stamp.
            var task = Task.Run(() => ProjectFileStamp.TryRead(path));
            return task.Wait(timeout) ? task.Result : null;
        }
        catch (AggregateException)
        {
            return default;
        }
    }

    /// <summary>Where a copy sits, in words fit for a sentence about where it was found.</summary>
    public static string DescribeLocation(string copyPath, string? projectPath)
    {
        // The next-to-project match is tested first, so a copy matching it is described that way
        // before the profile comparison is tried.
        var full = Path.GetFullPath(copyPath);
        var folder = Path.GetDirectoryName(full);
        if (projectPath is not null && PathComparer.Equals(full, NextToProjectPathFor(projectPath)))
            return "next to the project file";
        // GetDirectoryName returns null for a root path, in which case the full path itself is
        // named.
        if (folder is not null
            && PathComparer.Equals(Path.TrimEndingDirectorySeparator(folder), Path.TrimEndingDirectorySeparator(Path.GetFullPath(ProfileFolder))))
            return "in your Windows profile";
        return $"in {folder ?? full}";
    }

    /// <summary>The autosave interval as a phrase, or <c>null</c> when copies are off.</summary>
    public static string? DescribeCadence(int autosaveSeconds)
    {
        // Zero or less means copies are off. Values under 10 are shown as 10: 5 gives "every 10
        // seconds", 60 gives "every minute", 120 gives "every 2 minutes", and 90 gives "every 90
        // seconds".
        if (autosaveSeconds <= 0)
            return null;
        var seconds = Math.Max(10, autosaveSeconds);
        return seconds == 60 ? "every minute"
            : seconds % 60 == 0 ? $"every {seconds / 60} minutes"
            : $"every {seconds} seconds";
    }

    /// <summary>Case-insensitive on Windows, ordinal elsewhere.</summary>
    private static StringComparer PathComparer
        => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}

/// <summary>Thrown by the writer: the folder would not answer within the timeout.</summary>
public sealed class FolderNotAnsweringException(string folder, TimeSpan timeout)
    : IOException($"The recovery folder '{folder}' did not answer within {timeout.TotalSeconds:0} seconds.")
{
    /// <summary>
    /// Kept for callers that need the folder and timeout beyond the message, which rounds the
    /// timeout to whole seconds.
    /// </summary>
    public string Folder { get; } = folder;
    public TimeSpan Timeout { get; } = timeout;
}

/// <summary>Thrown by the writer: a copy is already here and could not be retired.</summary>
public sealed class RecoveryCopyInTheWayException(string copyPath, DateTime? writtenUtc, Exception? inner = null)
    : IOException($"A recovery copy is already at '{copyPath}' and could not be retired.", inner)
{
    /// <summary>
    /// WrittenUtc is nullable, so the time of the copy in the way can be unknown.
    /// </summary>
    public string CopyPath { get; } = copyPath;
    public DateTime? WrittenUtc { get; } = writtenUtc;
}

/// <summary>
/// Where a recovery copy is allowed to land this time, plus whether the
/// configured location had to be set aside for it to land at all.
/// </summary>
public sealed record RecoveryCopyPlan(RecoveryCopyTarget Target, bool Diverted = false);

/// <summary>
/// What a recovery write actually did: where it landed, the copies it
/// superseded, whether the folder is now checked, and a copy that stood in the way.
/// </summary>
public sealed record RecoveryCopyReport(
    RecoveryCopyLanding Landing,
    IReadOnlyList<string> Superseded,
    bool FolderNowChecked = false,
    RecoveryCopyInTheWayException? CopyInTheWay = null);
