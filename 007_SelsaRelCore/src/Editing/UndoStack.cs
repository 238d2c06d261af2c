/*
 * Records page edits as entries that can apply and revert themselves, and keeps them on a bounded
 * undo list and a redo stack. The stack never calls Apply or Revert; it only moves entries, so the
 * caller must run the matching method on the page list after each push or pop. ReviewResetEdit
 * keeps state between Revert and the next Apply, so its undo and redo must alternate in order.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Editing;

/// <summary>One undoable edit, applied to and reverted from the page list.</summary>
internal abstract class UndoEntry
{
    /// <summary>Short label for the Edit menu, e.g. "Toggle attachment break".</summary>
    public abstract string Description { get; }

    /// <summary>Smallest and largest page index the edit touched.</summary>
    public abstract int FirstPage { get; }
    public abstract int LastPage { get; }

    public abstract void Apply(List<PageRecord> pages);
    public abstract void Revert(List<PageRecord> pages);
}

/// <summary>
/// A change to the state of one or more pages.
///
/// <c>ChangesUnitization</c> is set when a break or an exclusion changes;
/// <c>ChangesTitles</c> when a title does.
/// </summary>
internal sealed class PageStateEdit : UndoEntry
{
    /// <summary>
    /// These three arrays are parallel, so index i names a page together with its state before and
    /// after the edit. A page may appear more than once.
    /// </summary>
    private readonly int[] _pages;
    private readonly PageState[] _before;
    private readonly PageState[] _after;

    public PageStateEdit(string description, int[] pages, PageState[] before, PageState[] after)
    {
        Description = description;
        _pages = pages;
        _before = before;
        _after = after;

        // Min and Max throw on an empty array, so an edit must name at least one page.
        FirstPage = pages.Min();
        LastPage = pages.Max();

        for (var i = 0; i < pages.Length; i++)
        {
            // Each flag is true if any single page differs. Titles are compared ordinally, so a
            // change of case alone counts as a title change.
            ChangesUnitization |= before[i].Break != after[i].Break || before[i].Excluded != after[i].Excluded;
            ChangesTitles |= !string.Equals(before[i].Title, after[i].Title, StringComparison.Ordinal);
        }
    }

    public override string Description { get; }
    public override int FirstPage { get; }
    public override int LastPage { get; }

    public bool ChangesUnitization { get; }
    public bool ChangesTitles { get; }

    /// <summary>
    /// Does this edit touch only the given page, and put a document break on
    /// it that was not there before?
    /// </summary>
    public bool AddsDocumentBreakOn(int page) =>
        _pages.Length == 1 && _pages[0] == page
        && _before[0].Break != BreakType.Document && _after[0].Break == BreakType.Document;

    // Single-page edits only.
    public PageState After => _after[0];

    /// <summary>
    /// Keeps the description, page and original before state, and swaps only the after state.
    /// Undoing the new entry therefore still returns to the state before the first edit, which
    /// makes it a fit replacement for ReplaceLast.
    /// </summary>
    public PageStateEdit WithAfter(PageState after) =>
        new(Description, _pages, _before, [after]);

    public override void Apply(List<PageRecord> pages)
    {
        for (var i = 0; i < _pages.Length; i++)
        {
            // The whole state is overwritten. When a page appears twice, its later entry is the
            // one that remains.
            pages[_pages[i]].State = _after[i];
        }
    }

    public override void Revert(List<PageRecord> pages)
    {
        // Reverse order, so a page appearing twice in one batch ends where it
        // started.
        for (var i = _pages.Length - 1; i >= 0; i--)
        {
            pages[_pages[i]].State = _before[i];
        }
    }
}

/// <summary>
/// "Reset review progress" — clears every page's review mark in one undoable
/// step.
///
/// Undo ticks again those of the recorded pages that are unticked, and
/// remembers which ones it ticked; redo then clears exactly those pages, not
/// the whole list.
/// </summary>
internal sealed class ReviewResetEdit : UndoEntry
{
    public const string Name = "Reset review progress";

    private readonly int[] _reviewed;
    /// <summary>
    /// Starts as every recorded page; each Revert narrows it to the pages that Revert actually
    /// ticked.
    /// </summary>
    private int[] _toClear;

    public ReviewResetEdit(int[] reviewed)
    {
        _reviewed = reviewed;
        _toClear = reviewed;
        // First and last page are read from the ends of the array, so reviewed is expected in
        // ascending order. An empty list gives -1 for both.
        FirstPage = reviewed.Length == 0 ? -1 : reviewed[0];
        LastPage = reviewed.Length == 0 ? -1 : reviewed[^1];
    }

    public override string Description => Name;
    public override int FirstPage { get; }
    public override int LastPage { get; }

    public override void Apply(List<PageRecord> pages)
    {
        foreach (var index in _toClear)
        {
            pages[index].Reviewed = false;
        }
    }

    public override void Revert(List<PageRecord> pages)
    {
        // For example, with recorded pages 2, 5 and 9, where the user ticked 5 again before
        // undoing, undo ticks 2 and 9. Redo then clears only 2 and 9 and leaves 5 ticked.
        var ticked = new List<int>(_reviewed.Length);
        foreach (var index in _reviewed)
        {
            if (!pages[index].Reviewed)
            {
                pages[index].Reviewed = true;
                ticked.Add(index);
            }
        }

        _toClear = [.. ticked];
    }
}

/// <summary>Two stacks, bounded. Pushing a new edit clears the redo stack.</summary>
internal sealed class UndoStack
{
    public const int MaxDepth = 20_000;

    private readonly LinkedList<UndoEntry> _undo = new();
    private readonly Stack<UndoEntry> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public UndoEntry? PeekUndo => _undo.Last?.Value;
    public UndoEntry? PeekRedo => _redo.Count > 0 ? _redo.Peek() : null;

    public void Push(UndoEntry edit)
    {
        _undo.AddLast(edit);
        // Once the list is past the cap, the oldest edit is dropped and can no longer be undone.
        if (_undo.Count > MaxDepth)
        {
            _undo.RemoveFirst();
        }

        // Undone edits were built on the earlier page states, so a new edit makes them
        // unreachable.
        _redo.Clear();
    }

    /// <summary>
    /// Put an edit in place of the latest one without recording a separate
    /// undo step.
    /// </summary>
    public void ReplaceLast(UndoEntry edit)
    {
        // Also refuses after an undo that has not been redone, because the last undo entry is then
        // no longer the newest edit on the pages.
        if (_undo.Last == null || _redo.Count > 0)
        {
            throw new InvalidOperationException("There is no latest edit to replace.");
        }

        // Swaps the node's value in place, so the depth and the redo stack stay unchanged.
        _undo.Last.Value = edit;
    }

    /// <summary>Move the newest edit from the undo stack to the redo stack.</summary>
    public UndoEntry? PopUndo()
    {
        var node = _undo.Last;
        if (node == null)
        {
            return null;
        }

        _undo.RemoveLast();
        _redo.Push(node.Value);
        return node.Value;
    }

    /// <summary>Move the most recently undone edit back onto the undo stack.</summary>
    public UndoEntry? PopRedo()
    {
        if (_redo.Count == 0)
        {
            return null;
        }

        var entry = _redo.Pop();
        // No depth trim is needed here, because every redo entry came off the undo list and the
        // count can only return to where it was.
        _undo.AddLast(entry);
        return entry;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
