/*
 * Feeds the page grid. Each PageRowViewModel holds only its SessionContext and page index and
 * computes every column from the session when asked, so Refresh raises one notification that
 * re-reads all columns. Rows add themselves to the context's RealizedPages while the grid has them
 * realized. PageShadow keeps one byte of last-seen quarter turns per page, so a metadata change
 * can name just the pages whose rotation changed. RowCollection resizes the row list to the page
 * count with individual Add and RemoveAt calls for changes of up to 256 rows, and with a single
 * Reset for larger changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Unitization;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// One page row in the editor, owned by its <see cref="SessionContext"/>: the session
/// captured at creation is the only one this row ever reports on. <see cref="PageIndex"/>
/// identifies the page in its session across refreshes; the read-only display fields evaluate
/// lazily, whenever the row is asked for them.
/// </summary>
public sealed class PageRowViewModel : ObservableObject, IRealizable
{
    private readonly SessionContext _context;

    /// <summary>
    /// Nothing is read from the session here; every value is read later, on demand.
    /// </summary>
    public PageRowViewModel(SessionContext context, int pageIndex)
    {
        _context = context;
        PageIndex = pageIndex;
    }

    public int PageIndex { get; }

    /// <summary>The page's 1-based number, shown for every row.</summary>
    public string Number => SessionContext.Number(PageIndex + 1);

    // Page ID:
    // - Split & Name, a document page:   the document's name, then "p. NNN" counted within
    //   the document (the bare "p. NNN" when the document has no name);
    // - Full Packaging:                  the numbering's page ID.
    // A row outside any document and an excluded row stay empty.
    public string PageId
    {
        get
        {
            // Record is re-evaluated on every access, so it is read once into a local.
            var record = Record;
            if (record is null || record.Excluded)
                return "";
            // Full Packaging takes the ID straight from the numbering, indexed by page.
            if (!_context.IsSplitName)
                return _context.Numbering.GetPageId(PageIndex);
            var index = _context.Index;
            var documentIndex = index.DocumentOfPage(PageIndex);
            if (documentIndex < 0)
                return "";
            // The position counts from 1 within the document: if the document's first production
            // ordinal is 10 and this page's ordinal is 12, then 12 - 10 + 1 = 3 and the text is
            // "p. " plus Number(3).
            var position = index.ProductionOrdinal(PageIndex) - index.Documents[documentIndex].FirstProductionOrdinal + 1;
            var pagePart = "p. " + SessionContext.Number(position);
            var name = _context.NameOf(documentIndex)?.Name;
            // A null or empty name leaves only the page part.
            return string.IsNullOrEmpty(name) ? pagePart : name + " " + pagePart;
        }
    }

    /// <summary>
    /// Empty when the row's index lies beyond the session's current page count.
    /// </summary>
    public string Break => Record is { } ? _context.BreakText(PageIndex) : "";

    /// <summary>The break kind the index applies at this page.</summary>
    public BreakType EffectiveBreak => Record is { } ? _context.Index.EffectiveBreak(PageIndex) : BreakType.None;

    /// <summary>An excluded page's remembered break kind; <see cref="BreakType.None"/>
    /// when the page is not excluded.</summary>
    public BreakType PendingBreak => Record is { Excluded: true } record ? record.Break : BreakType.None;

    /// <summary>The 1-based number of the page's document; empty outside any document.</summary>
    public string DocumentNumber
    {
        get
        {
            if (Record is null)
                return "";
            var documentIndex = _context.Index.DocumentOfPage(PageIndex);
            // A negative index means the page is outside any document; document index 0 displays
            // as Number(1).
            return documentIndex >= 0 ? SessionContext.Number(documentIndex + 1) : "";
        }
    }

    // The Title column is document-scoped in both modes: the document's display title on its
    // first page — Split & Name its name, Full Packaging the page's metadata title — nothing on
    // any later page of a document or outside any document.
    public string Title
    {
        get
        {
            if (Record is not { } record)
                return "";
            var index = _context.Index;
            var documentIndex = index.DocumentOfPage(PageIndex);
            // Only a document's first page carries the title; later pages and pages outside any
            // document stay blank.
            if (documentIndex < 0 || index.Documents[documentIndex].FirstPage != PageIndex)
                return "";
            return _context.IsSplitName
                ? _context.NameOf(documentIndex)?.Name ?? ""
                : record.Title is { Length: > 0 } title ? title : "";
        }
    }

    public string SourcePage => Record is { } record ? _context.SourcePageText(record) : "";

    /// <summary>
    /// Three quarter turns show as "270°"; zero turns show nothing.
    /// </summary>
    public string Rotation => Record is { QuarterTurns: > 0 } record ? $"{record.QuarterTurns * 90}°" : "";

    public bool IsExcluded => Record?.Excluded ?? false;

    public bool IsFlagged => Record?.Flagged ?? false;

    // One cell per fact, so each column can be hidden.
    public string Excluded => IsExcluded ? "Excluded" : "";

    public string Flagged => IsFlagged ? "Flagged" : "";

    /// <summary>The optional note column; empty for rows without a page and for
    /// a build without the note feature.</summary>
    public string Note => ProductFeatures.PageNotes ? Record?.Note ?? "" : "";

    /// <summary>
    /// Null when the row's index is not below the session's page count; every column checks this
    /// before reading page data.
    /// </summary>
    private PageRecord? Record => PageIndex < _context.Session.PageCount ? _context.Session.Pages[PageIndex] : null;

    // The wrapped-grid tile's accessibility name.
    public override string ToString()
    {
        if (Record is null)
            return "Page " + Number;
        // Capacity 6 fits the "Page" entry plus the five candidate parts.
        var parts = new List<string>(6) { "Page " + Number };
        // Split & Name skips Title because its PageId already starts with the document name.
        foreach (var part in new[] { PageId, Break, _context.IsSplitName ? "" : Title, Excluded, Flagged })
        {
            if (part.Length > 0)
                parts.Add(part);
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, which makes the lazy
    /// columns re-evaluate.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// RealizedPages holds only the rows the grid currently has on screen.
    /// </summary>
    public void OnRealized() => _context.RealizedPages.Add(this);

    public void OnUnrealized() => _context.RealizedPages.Remove(this);
}

/// <summary>
/// The quarter-turn rotation last seen for each page: a rotation change confined to a few
/// pages reports only those pages, so only their rows need refreshing.
/// </summary>
public sealed class PageShadow
{
    /// <summary>
    /// The array can be longer than _count; only the first _count entries hold data.
    /// </summary>
    private byte[] _turns = [];
    private int _count;
    private readonly List<int> _rotated = [];

    public void Reset(IReadOnlyList<PageRecord> pages)
    {
        // _count is zeroed so that CopyFrom refills from page 0.
        _count = 0;
        EnsureCapacity(pages.Count);
        CopyFrom(pages, 0);
    }

    /// <summary>
    /// Applies the change to the shadow and returns the pages whose rotation differs from the
    /// shadow's previous state. A change kind the shadow cannot track incrementally falls back
    /// to a full reset. The returned list is reused across calls.
    /// </summary>
    public IReadOnlyList<int> Apply(IReadOnlyList<PageRecord> pages, ProjectChangedEventArgs change)
    {
        _rotated.Clear();
        // Pages appended exactly at the end only extend the shadow: with 100 tracked pages,
        // FirstPage 100 and 120 pages, entries 100 to 119 are copied, and new pages are never
        // reported as rotated.
        if (change.Kind == ProjectChangeKind.Structure && change.FirstPage == _count && pages.Count > _count)
        {
            EnsureCapacity(pages.Count);
            CopyFrom(pages, _count);
            return _rotated;
        }
        if (change.Kind == ProjectChangeKind.Structure && pages.Count == _count)
            return _rotated; // a pure removal leaves the survivors' shadow state untouched
        // A full reset still returns the cleared list, so no rows are reported as rotated.
        if (change.Kind != ProjectChangeKind.Pages || change.FirstPage < 0 || pages.Count != _count)
        {
            // Anything else: rebuilt from scratch.
            Reset(pages);
            return _rotated;
        }
        // Clamping keeps a LastPage past the tracked pages from indexing beyond _count.
        var last = Math.Min(change.LastPage, _count - 1);
        for (var page = change.FirstPage; page <= last; page++)
        {
            var turns = pages[page].QuarterTurns;
            if (_turns[page] != turns)
            {
                _turns[page] = (byte)turns;
                _rotated.Add(page);
            }
        }
        return _rotated;
    }

    /// <summary>
    /// The caller must make sure of capacity first; _count then becomes the full page count.
    /// </summary>
    private void CopyFrom(IReadOnlyList<PageRecord> pages, int start)
    {
        for (var index = start; index < pages.Count; index++)
            _turns[index] = (byte)pages[index].QuarterTurns;
        _count = pages.Count;
    }

    private void EnsureCapacity(int count)
    {
        if (_turns.Length >= count)
            return;
        // Growth at least doubles: a length of 100 that needs 101 becomes 200, and one that needs
        // 500 becomes 500.
        var grown = Math.Max(count, _turns.Length * 2);
        Array.Resize(ref _turns, grown);
    }
}

/// <summary>
/// The editor's grid rows, resized with the fewest changes the new count allows: small
/// deltas hit the ObservableCollection directly, so the grid keeps its vertical position;
/// only a large delta rebuilds the contents and reports a reset.
/// </summary>
public sealed class RowCollection<T> : ObservableCollection<T>
{
    private const int IncrementalLimit = 256;

    public RowCollection()
    {
    }

    public RowCollection(int count, Func<int, T> create)
    {
        // Filling Items directly raises no notifications while the collection is built.
        for (var index = 0; index < count; index++)
            Items.Add(create(index));
    }

    /// <summary>
    /// Brings the collection to <paramref name="count"/> rows. Small deltas go through
    /// Add/RemoveAt, so the grid applies narrow collection-changed notifications; only a
    /// delta beyond <see cref="IncrementalLimit"/> rebuilds the contents and reports a
    /// raw Reset.
    /// </summary>
    public void Resize(int count, Func<int, T> create)
    {
        var delta = count - Count;
        if (delta == 0)
            return;
        if (Math.Abs(delta) <= IncrementalLimit)
        {
            // Each new row is created with its own index, which is the current Count.
            while (Count < count)
                Add(create(Count));
            while (Count > count)
                RemoveAt(Count - 1);
            return;
        }
        // CheckReentrancy keeps the guard that direct Items changes skip, so a collection-changed
        // handler cannot resize the list again.
        CheckReentrancy();
        while (Items.Count > count)
            Items.RemoveAt(Items.Count - 1);
        while (Items.Count < count)
            Items.Add(create(Items.Count));
        // Count and the "Item[]" indexer are announced, as ObservableCollection does itself,
        // followed by a single Reset.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
