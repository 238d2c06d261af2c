/*
 * Looks for a source file that is no longer at its recorded path by building candidate paths and
 * taking the first one where a matching file exists. Candidates are tried in a fixed order: first
 * the recorded path rebased through each learned folder move, newest first. Next comes the file
 * name in the last folder used, and then the path's trailing parts under the project folder and
 * its ancestors. Learn records a move once a file is found elsewhere and also sets LastFolder, so
 * each find sharpens the next. Matching needs the file to exist and, when the recorded length is
 * known, to have that length.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.App.Services;

/// <summary>Finds source files that have moved: through folder moves learned from earlier finds, the
/// folder of the most recent find, and the project folder and its ancestors.</summary>
public sealed class SourceRelinker
{
    // How many trailing parts of a recorded path are tried under the project folder.
    private const int MaxTailParts = 4;

    // How many folders above the project folder are tried.
    private const int MaxAncestors = 3;

    private readonly string? _projectFolder;
    private readonly List<(string From, string To)> _moves = [];

    /// <summary>
    /// With a null project folder, only learned moves and the last folder are tried.
    /// </summary>
    public SourceRelinker(string? projectFolder) => _projectFolder = projectFolder;

    /// <summary>The folder the most recent find was made in, offered first to the next one.</summary>
    public string? LastFolder { get; private set; }

    /// <summary>Where a source's file is, if a file that should be it is there.</summary>
    public string? Find(SourceFile source)
    {
        foreach (string candidate in Candidates(source))
        {
            if (Matches(candidate, source))
                return candidate;
        }
        return null;
    }

    public void RememberFolder(string path) => LastFolder = Path.GetDirectoryName(path);

    /// <summary>Records that a file found at <paramref name="newPath"/> moved from
    /// <paramref name="oldPath"/>.</summary>
    public void Learn(string oldPath, string newPath)
    {
        RememberFolder(newPath);

        // Folder names the two paths share at their ends are stripped, so that one moved folder is
        // learned as one move for every file under it.
        string? from = Path.GetDirectoryName(oldPath);
        string? to = Path.GetDirectoryName(newPath);
        // Example: "C:\A\Case\Docs\x.pdf" found at "D:\B\Case\Docs\x.pdf". The shared "Docs" and
        // "Case" are stripped, and the move learned is "C:\A" to "D:\B". Names are compared
        // without regard to case.
        while (from != null && to != null)
        {
            string name = Path.GetFileName(from);
            if (name.Length == 0 || !string.Equals(name, Path.GetFileName(to), StringComparison.OrdinalIgnoreCase))
                break;
            string? fromParent = Path.GetDirectoryName(from);
            string? toParent = Path.GetDirectoryName(to);
            if (fromParent == null || toParent == null)
                break;
            from = fromParent;
            to = toParent;
        }
        // A file found in its own folder, or paths that run out of parents, teach no move.
        if (from == null || to == null || string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            return;

        // A folder is learned once: the latest move replaces an earlier one from the same folder.
        _moves.RemoveAll(m => string.Equals(m.From, from, StringComparison.OrdinalIgnoreCase));
        // New moves go to the front, so Candidates tries the latest move first.
        _moves.Insert(0, (from, to));
    }

    private IEnumerable<string> Candidates(SourceFile source)
    {
        string oldPath = source.Path;
        foreach ((string from, string to) in _moves)
        {
            if (TryRebase(oldPath, from, to, out string rebased))
                yield return rebased;
        }
        if (LastFolder != null)
            yield return Path.Combine(LastFolder, source.FileName);
        if (_projectFolder == null)
            yield break;
        List<string> tails = Tails(oldPath);
        // The longest tail is tried first, as it is the most specific. Each tail is tried in the
        // project folder and up to three folders above it, which gives at most sixteen candidates
        // here.
        for (int t = tails.Count - 1; t >= 0; t--)
        {
            string? folder = _projectFolder;
            for (int up = 0; up <= MaxAncestors && folder != null; up++)
            {
                yield return Path.Combine(folder, tails[t]);
                folder = Path.GetDirectoryName(folder);
            }
        }
    }

    /// <summary>
    /// The last parts of <paramref name="path"/>: its file name, then that name under its parent folder,
    /// and so on up to <see cref="MaxTailParts"/> parts.
    /// </summary>
    private static List<string> Tails(string path)
    {
        // Example: "C:\A\Case\Docs\x.pdf" gives "x.pdf", "Docs\x.pdf", "Case\Docs\x.pdf" and
        // "A\Case\Docs\x.pdf". The climb stops early at a drive root, whose file name is empty.
        List<string> result = new(MaxTailParts) { Path.GetFileName(path) };
        string? folder = Path.GetDirectoryName(path);
        while (result.Count < MaxTailParts && folder != null)
        {
            string? ancestorName = Path.GetFileName(folder);
            if (ancestorName == null || ancestorName.Length <= 0)
                break;
            result.Add(Path.Combine(ancestorName, result[result.Count - 1]));
            folder = Path.GetDirectoryName(folder);
        }
        return result;
    }

    private static bool TryRebase(string path, string from, string to, out string rebased)
    {
        rebased = "";
        string root = Path.TrimEndingDirectorySeparator(from);
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return false;
        string tail = path.Substring(root.Length);
        // A root that still ends in a separator, such as a drive root, already ends on a folder
        // boundary, so the rest is used as it is.
        if (!Path.EndsInDirectorySeparator(root))
        {
            // The match must end at a whole folder name.
            if (tail.Length == 0 || (tail[0] != Path.DirectorySeparatorChar && tail[0] != Path.AltDirectorySeparatorChar))
                return false;
            tail = tail.Substring(1);
        }
        rebased = Path.Join(to, tail);
        return true;
    }

    private static bool Matches(string candidate, SourceFile source)
    {
        try
        {
            FileInfo file = new(candidate);
            // A recorded length of zero or less means the length is unknown, so existence alone
            // counts as a match.
            return file.Exists && (source.FileLength <= 0 || file.Length == source.FileLength);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            // A candidate path that is malformed or cannot be read counts as no match, so the
            // search goes on to the next candidate.
            return false;
        }
    }
}
