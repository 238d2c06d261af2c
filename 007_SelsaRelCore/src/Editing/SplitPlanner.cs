/*
 * Works out, without changing anything, the page states that a bookmark split leads to. It maps
 * each page of the newly imported sources to its first position in the project. It then puts a
 * break, named after the source, on every new source's first page, and adds a break for each
 * chosen bookmark on the page it points to. The result holds only states that differ from the
 * current ones, in ascending page order, because it is read out of a sorted dictionary.
 */
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Editing;

/// <summary>
/// Turns the dialog's result — one user-chosen name per bookmark — into the
/// state changes the whole split wants. Pure: it builds a list of new states
/// and applies nothing, so the undo entry it feeds can hold a before image for
/// exactly the pages it touched.
/// </summary>
public static class SplitPlanner
{
    public static IReadOnlyList<(int Page, PageState NewState)> Plan(
        UnitizationProject project,
        IReadOnlyCollection<int> newSourceIds,
        IReadOnlyList<ImportBookmark> bookmarks,
        IReadOnlyList<BookmarkChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(newSourceIds);
        ArgumentNullException.ThrowIfNull(bookmarks);
        ArgumentNullException.ThrowIfNull(choices);

        // Uses the caller's collection as it is when it already is a set, and otherwise copies it
        // into one, so each membership test below is a hash lookup.
        ISet<int> news = newSourceIds as ISet<int> ?? new HashSet<int>(newSourceIds);

        // Where each new document begins, so a bookmark can be found by
        // position. When two of a document's pages carry the same source page
        // index (the same page reached twice), it is the first one.
        var firstPageOf = new Dictionary<(int Source, int SourcePage), int>();
        for (var i = 0; i < project.Pages.Count; i++)
        {
            var page = project.Pages[i];
            if (news.Contains(page.SourceId))
            {
                firstPageOf.TryAdd((page.SourceId, page.SourcePageIndex), i);
            }
        }

        // Start from the state already on each page, so writing into bookmark
        // pages alters nothing else about them.
        var after = new SortedDictionary<int, PageState>();

        // 1. A document break on the first page of every new source, named
        //    after the source.
        foreach (var source in news)
        {
            // A new source whose page 0 is not among the project's pages gets no break at all.
            if (firstPageOf.TryGetValue((source, 0), out var first))
            {
                after[first] = project.Pages[first].State with
                {
                    Break = BreakType.Document,
                    Title = SplitNaming.Fallback(project.FindSource(source)),
                };
            }
        }

        // 2. A document break on the page of every bookmark the user chose to
        //    split at, named as the user typed it.
        var lookup = new Dictionary<(int Source, int Index), ImportBookmark>(bookmarks.Count);
        foreach (var bookmark in bookmarks)
        {
            // When two bookmarks share a source and index, the first one in the list is the one
            // kept.
            lookup.TryAdd((bookmark.SourceId, bookmark.Index), bookmark);
        }

        var independent = new List<(ImportBookmark Bookmark, string Name)>();
        var asked = new HashSet<(int Source, int Index)>();
        foreach (var choice in choices)
        {
            // asked.Add is reached only for splitting choices of new sources, so the first such
            // choice for a bookmark counts and later duplicates are ignored. Bookmarks that cannot
            // be found, or that have a negative source page index, are also skipped.
            if (!choice.Split || !news.Contains(choice.SourceId)
                || !asked.Add((choice.SourceId, choice.Index))
                || !lookup.TryGetValue((choice.SourceId, choice.Index), out var bookmark)
                || bookmark.SourcePageIndex < 0)
            {
                continue;
            }

            independent.Add((bookmark, choice.Name));
        }

        // Each page can start only one document, so when two bookmarks ask for
        // the same page the earlier one in the source's own order wins.
        independent.Sort((a, b) => a.Bookmark.SourceId == b.Bookmark.SourceId
            ? a.Bookmark.Index.CompareTo(b.Bookmark.Index)
            : a.Bookmark.SourceId.CompareTo(b.Bookmark.SourceId));

        // Guards against two bookmarks landing on one page. For example, if bookmarks 2 and 5 both
        // point at source page 3, bookmark 2 sets the name and bookmark 5 is skipped.
        var made = new HashSet<int>();
        foreach (var (bookmark, name) in independent)
        {
            if (!firstPageOf.TryGetValue((bookmark.SourceId, bookmark.SourcePageIndex), out var page)
                || !made.Add(page))
            {
                continue;
            }

            // Builds on the state from step 1 when a bookmark falls on a source's first page, so
            // the typed name replaces the source-based fallback title there.
            var before = after.TryGetValue(page, out var planned) ? planned : project.Pages[page].State;
            after[page] = before with
            {
                Break = BreakType.Document,
                Title = SplitNaming.CleanTyped(name, out _) is { Length: > 0 } clean
                    ? clean
                    : SplitNaming.Fallback(project.FindSource(bookmark.SourceId)),
            };
        }

        var changes = new List<(int, PageState)>(after.Count);
        foreach (var (page, state) in after)
        {
            // Records compare by value, so a page that already had this same break and title drops
            // out. The undo entry then holds only pages that really change.
            if (state != project.Pages[page].State)
            {
                changes.Add((page, state));
            }
        }

        return changes;
    }
}
