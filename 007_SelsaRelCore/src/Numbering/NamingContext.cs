/*
 * Precomputes each page's source name and title from a page list and its source files, so
 * numbering can look them up by page index. From groups consecutive pages of the same source into
 * runs and keeps only each run's first index. SourceIdOfPage then finds a page's run by binary
 * search. Titles are kept only for pages that have non-blank ones, and are stored trimmed.
 */
using SelsaRel.Core.Model;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Numbering;

public sealed class NamingContext
{
    public const string UnknownSourceName = "Document";

    /// <summary>
    /// These are parallel arrays: _runStarts holds the ascending first page index of each run of
    /// same-source pages, and _runSources holds that run's source id.
    /// </summary>
    private readonly int[] _runStarts;
    private readonly int[] _runSources;
    private readonly Dictionary<int, string> _names;
    private readonly Dictionary<int, string> _titles;

    private NamingContext(
        int pageCount,
        int[] runStarts,
        int[] runSources,
        Dictionary<int, string> names,
        Dictionary<int, string> titles)
    {
        PageCount = pageCount;
        _runStarts = runStarts;
        _runSources = runSources;
        _names = names;
        _titles = titles;
    }

    public static NamingContext From(IReadOnlyList<PageRecord> pages, IReadOnlyList<SourceFile> sources)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(sources);

        var names = new Dictionary<int, string>(sources.Count);
        foreach (var source in sources)
        {
            names[source.Id] = FileNameWithoutExtension(source.Path);
        }

        var runStarts = new List<int>();
        var runSources = new List<int>();
        var titles = new Dictionary<int, string>();

        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            // A new run starts only when the source changes, so a source that appears again later
            // gets a second run.
            if (runSources.Count == 0 || runSources[^1] != page.SourceId)
            {
                runStarts.Add(i);
                runSources.Add(page.SourceId);
            }

            var title = page.Title;
            if (title is not null && !string.IsNullOrWhiteSpace(title))
            {
                titles[i] = title.Trim();
            }
        }

        return new NamingContext(pages.Count, [.. runStarts], [.. runSources], names, titles);
    }

    public static NamingContext From(UnitizationProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return From(project.Pages, project.Sources);
    }

    public int PageCount { get; }

    public string SourceNameOfPage(int pageIndex)
    {
        // A source id with no matching file, or whose file name came out empty, falls back to
        // UnknownSourceName.
        return _names.TryGetValue(SourceIdOfPage(pageIndex), out var name) && name.Length > 0 ? name : UnknownSourceName;
    }

    public int SourceIdOfPage(int pageIndex)
    {
        if ((uint)pageIndex >= (uint)PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex), pageIndex, "Page index out of range.");
        }

        var run = Array.BinarySearch(_runStarts, pageIndex);
        // On a miss, BinarySearch returns the complement of the insertion point, and the page
        // belongs to the run before that point. With starts [0, 3, 7], page 5 gives ~2, which
        // selects run 1. Run 0 always starts at 0, so an in-range index never falls before it.
        return _runSources[run >= 0 ? run : ~run - 1];
    }

    public string? TitleOfPage(int pageIndex)
    {
        if ((uint)pageIndex >= (uint)PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex), pageIndex, "Page index out of range.");
        }

        return _titles.TryGetValue(pageIndex, out var title) ? title : null;
    }

    internal static string FileNameWithoutExtension(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        // Takes the text after the last slash or backslash and drops everything from the last dot
        // on. So "a/b.c.pdf" gives "b.c", and a name without a dot stays whole.
        var slash = path.LastIndexOfAny(['\\', '/']);
        var fileName = slash >= 0 ? path[(slash + 1)..] : path;
        var dot = fileName.LastIndexOf('.');
        return dot < 0 ? fileName : fileName[..dot];
    }
}
