/*
 * Builds a plan of page-state changes from PDF bookmarks. Create maps each source PDF's bookmark
 * entries onto the first project page that shows the bookmarked source page, keeps only the two
 * top levels, and sorts them by page and then by level. Plan lays proposed breaks and titles over
 * the session's current states in a local dictionary and leaves the session unchanged, so the
 * returned BookmarkPlan lists only pages whose state would differ. Titles are planned after
 * breaks, so a title can land on a page that only gets its break in the same plan. The counts on
 * both types feed the two summary sentences.
 */
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// The changes that top- and second-level bookmarks propose.
/// </summary>
public sealed record BookmarkPlan(
    IReadOnlyList<(int Page, PageState State)> Changes,
    int DocumentBreaks,
    int AttachmentBreaks,
    int Titles)
{
    /// <summary>
    /// Joins the nonzero counts into one phrase with "and" before the last: three phrases A, B and
    /// C come out as "A, B and C", two as "A and B", and all zero counts give an empty string.
    /// </summary>
    public string DescribeChanges()
    {
        var parts = new List<string>(3);
        if (DocumentBreaks > 0)
        {
            parts.Add($"{SessionContext.Number(DocumentBreaks)} document {(DocumentBreaks == 1 ? "break" : "breaks")}");
        }
        if (AttachmentBreaks > 0)
        {
            parts.Add($"{SessionContext.Number(AttachmentBreaks)} attachment {(AttachmentBreaks == 1 ? "break" : "breaks")}");
        }
        if (Titles > 0)
        {
            parts.Add($"{SessionContext.Number(Titles)} document {(Titles == 1 ? "title" : "titles")}");
        }
        return parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
    }
}

/// <summary>
/// Uses PDF bookmarks (the outline that readers see) as unitization hints: a
/// top-level bookmark usually starts a document, a second-level one an attachment.
/// </summary>
public sealed class BookmarkSelsarel
{
    /// <summary>
    /// Limit in UTF-16 chars; dropping a split surrogate can leave a title one char shorter.
    /// </summary>
    private const int MaxTitleLength = 250;

    private readonly ProjectSession _session;
    /// <summary>
    /// Sorted by page and then by level, so on a page carrying both levels the top-level bookmark
    /// is handled first.
    /// </summary>
    private readonly IReadOnlyList<Target> _targets;

    /// <summary>
    /// Reached only through Create.
    /// </summary>
    private BookmarkSelsarel(
        ProjectSession session,
        IReadOnlyList<Target> targets,
        int topLevel,
        int secondLevel,
        int sourcesWithBookmarks,
        int sourcesRead)
    {
        _session = session;
        _targets = targets;
        TopLevelCount = topLevel;
        SecondLevelCount = secondLevel;
        SourcesWithBookmarks = sourcesWithBookmarks;
        SourcesRead = sourcesRead;
    }

    /// <summary>
    /// Counts only entries that mapped to a project page, not every level-0 entry read.
    /// </summary>
    public int TopLevelCount { get; }

    public int SecondLevelCount { get; }

    public int SourcesWithBookmarks { get; }

    /// <summary>
    /// Every source key passed to Create, including sources whose entries were all skipped or whose
    /// list was empty.
    /// </summary>
    public int SourcesRead { get; }

    /// <summary>
    /// True when no entry mapped to a page, which leaves Plan nothing to propose.
    /// </summary>
    public bool IsEmpty => _targets.Count == 0;

    /// <summary>
    /// The bookmark plural follows the sum of both levels, and the PDF plural follows SourcesRead.
    /// </summary>
    public string DescribeFound()
    {
        var total = TopLevelCount + SecondLevelCount;
        return $"Found {SessionContext.Number(TopLevelCount)} top-level and " +
            $"{SessionContext.Number(SecondLevelCount)} second-level " +
            $"{(total == 1 ? "bookmark" : "bookmarks")} in " +
            $"{SessionContext.Number(SourcesWithBookmarks)} of " +
            $"{SessionContext.Number(SourcesRead)} " +
            $"{(SourcesRead == 1 ? "PDF" : "PDFs")}. Deeper levels are ignored.";
    }

    public static BookmarkSelsarel Create(
        ProjectSession session,
        IReadOnlyDictionary<int, IReadOnlyList<PdfBookmark>> bookmarks)
    {
        // Maps each (source, source page) to the earliest project page that shows it. TryAdd keeps
        // the first hit when a source page appears twice, so a bookmark targets its first
        // occurrence.
        var firstPageBySourcePage = new Dictionary<(int SourceId, int Page), int>();
        for (var page = 0; page < session.PageCount; page++)
        {
            var record = session.Pages[page];
            if (bookmarks.ContainsKey(record.SourceId))
            {
                firstPageBySourcePage.TryAdd(
                    (record.SourceId, record.SourcePageIndex), page);
            }
        }

        var targets = new List<Target>();
        var topLevel = 0;
        var secondLevel = 0;
        var withBookmarks = 0;
        foreach (var (sourceId, entries) in bookmarks)
        {
            var used = false;
            foreach (var entry in entries)
            {
                // Levels above 1 are deeper outline levels. Entries pointing at a page that no
                // project page shows are dropped without being counted.
                if (entry.Level is < 0 or > 1
                    || entry.PageIndex < 0
                    || !firstPageBySourcePage.TryGetValue((sourceId, entry.PageIndex), out var page))
                {
                    continue;
                }

                used = true;
                if (entry.Level == 0)
                {
                    topLevel++;
                }
                else
                {
                    secondLevel++;
                }
                targets.Add(new Target(page, entry.Level, CleanTitle(entry.Title)));
            }

            // A source counts toward SourcesWithBookmarks only if at least one of its entries
            // survived.
            if (used)
            {
                withBookmarks++;
            }
        }

        var ordered = targets.OrderBy(t => t.Page).ThenBy(t => t.Level).ToList();
        return new BookmarkSelsarel(session, ordered, topLevel, secondLevel, withBookmarks, bookmarks.Count);
    }

    public BookmarkPlan Plan(AutoUnitizeOptions options)
    {
        // Overlay of proposed states; Get reads it first, so later steps see breaks planned
        // earlier in this call.
        var states = new Dictionary<int, PageState>();
        PageState Get(int page) => states.TryGetValue(page, out var state) ? state : _session.GetState(page);

        int documentBreaks = 0, attachmentBreaks = 0;

        foreach (var target in _targets)
        {
            var state = Get(target.Page);
            // A second top-level bookmark on the same page finds the Document break already set
            // and is not counted again.
            if (target.Level == 0 && options.TopLevelStartsDocuments
                && state.Break != BreakType.Document)
            {
                states[target.Page] = state with { Break = BreakType.Document };
                documentBreaks++;
                continue;
            }

            // A page that already holds a document break really is the start of that
            // document: the stronger break wins and we leave it alone.
            if (target.Level == 1 && options.SecondLevelStartsAttachments
                && state.Break == BreakType.None)
            {
                states[target.Page] = state with { Break = BreakType.Attachment };
                attachmentBreaks++;
            }
        }

        int titles = 0;
        if (options.UseTitlesAsDocumentTitles)
        {
            titles = PlanTitles(states, Get);
        }

        // Keeps only pages whose proposed state differs from the session's, in page order.
        var changes = states
            .Where(change => change.Value != _session.GetState(change.Key))
            .OrderBy(change => change.Key)
            .Select(change => (change.Key, change.Value))
            .ToList();

        return new BookmarkPlan(changes, documentBreaks, attachmentBreaks, titles);
    }

    /// <summary>
    /// Gives each bookmark's title to the document or attachment that starts at its
    /// page, skipping excluded pages and leaving titles that are already set alone.
    /// </summary>
    private int PlanTitles(Dictionary<int, PageState> states, Func<int, PageState> get)
    {
        var session = _session;
        var index = session.Index;
        // -1 when nothing is included, and no page index matches it.
        var production = index.IncludedPageCount > 0 ? index.PageAtProductionOrdinal(0) : -1;
        // Records every landing page claimed by an earlier bookmark, even when its title was
        // refused because one was already set, so later bookmarks for that page never title it.
        var startsDocument = new HashSet<int>();
        var count = 0;

        foreach (var target in _targets)
        {
            if (string.IsNullOrEmpty(target.Title))
            {
                continue;
            }

            var page = target.Page;
            var precededByBreak = false;
            // A title moves past excluded pages to the next included page, and a break on any
            // skipped page still marks that page as a start. With a document break on excluded
            // page 4 and no break on included page 5, the title goes to page 5.
            while (page < session.PageCount && session.Pages[page].Excluded)
            {
                precededByBreak |= get(page).Break != BreakType.None;
                page++;
            }
            // Past the last page there is nowhere to put the title. Otherwise the page needs to
            // begin a unit: the first production page, a break carried over from skipped pages, or
            // its own break, including one planned above.
            if (page >= session.PageCount || page != production && !precededByBreak && get(page).Break == BreakType.None)
            {
                continue;
            }
            if (!startsDocument.Add(page))
            {
                continue;
            }

            var state = get(page);
            // An existing title wins; the bookmark adds nothing and isn't counted.
            if (!string.IsNullOrWhiteSpace(state.Title))
            {
                continue;
            }
            states[page] = state with { Title = target.Title };
            count++;
        }

        return count;
    }

    /// <summary>
    /// Single spaced, printable, and never so long that it stops being a title. A
    /// bookmark with control characters still becomes a title, just without them.
    /// </summary>
    private static string CleanTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return "";
        }

        var builder = new System.Text.StringBuilder(Math.Min(title.Length, MaxTitleLength));
        var inSpace = false;
        foreach (var character in title.Trim())
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                inSpace = builder.Length > 0;
                continue;
            }
            if (inSpace)
            {
                builder.Append(' ');
                inSpace = false;
            }
            builder.Append(character);
            // Stops once the limit is reached and drops the rest of the text.
            if (builder.Length >= MaxTitleLength)
            {
                break;
            }
        }
        // The cut can split a surrogate pair, so a trailing high surrogate is removed.
        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1]))
        {
            builder.Length--;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Page is a project page index, Level is 0 or 1, and Title is already cleaned and may be
    /// empty.
    /// </summary>
    private readonly record struct Target(int Page, int Level, string Title);
}
