/*
 * Builds the review list from the imported files and holds the split choices behind it. The
 * constructor walks each file once. It drops bookmarks whose page lies outside the document and
 * picks the shallowest bookmark on each page as that page's heading row. It then lays out a
 * section followed by the file's rows in bookmark order. Every row reports its changes through
 * OnRowChanged, which refreshes the summary and the untick command. Selection comes in through
 * SelectedItem, and only rows pass on to SelectedRow, which drives the preview caption and the
 * level that ticking all works on.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.Core.Editing;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// View model for the bookmark review list: a section per file, then a row per bookmark. The shallowest
/// bookmark on a page heads that page's rows, and the page's other bookmarks hang under it.
/// <para>
/// Ticking a row breaks the document at its page, and unticking it removes that break.
/// </para>
/// </summary>
public sealed class BookmarkReviewViewModel : ObservableObject
{
    /// <summary>
    /// Kept apart from _selectedItem so that selecting a section heading leaves the last chosen row
    /// in place.
    /// </summary>
    private BookmarkReviewRow _selectedRow;
    private object _selectedItem;

    /// <summary>
    /// Every row of every file, in display order and without the section headings; the commands,
    /// the document count and the choices all walk this list.
    /// </summary>
    private readonly List<BookmarkReviewRow> _rows = [];

    public BookmarkReviewViewModel(IReadOnlyList<BookmarkReviewFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        Files = files;

        var items = new List<object>();

        foreach (var file in files)
        {
            // Bookmarks pointing outside the document get no row; the section counts them.
            var usable = file.Bookmarks.Where(bookmark => bookmark.SourcePageIndex >= 0 && bookmark.SourcePageIndex < file.PageCount).ToList();

            // The usable count and the skipped count together always equal the file's bookmark
            // count.
            var section = new BookmarkReviewSection(file, usable.Count, file.Bookmarks.Count - usable.Count);
            items.Add(section);

            // The shallowest bookmark on each page is the one a break there refers to.
            var shallowestPerPage = new Dictionary<int, ImportBookmark>();
            foreach (var bookmark in usable)
            {
                // Strict less-than keeps the first bookmark seen when two on a page share the
                // lowest level; for example, levels 1, 0, 0 on page 4 keep the first level-0 one.
                if (!shallowestPerPage.TryGetValue(bookmark.SourcePageIndex, out var existing) || bookmark.Level < existing.Level)
                    shallowestPerPage[bookmark.SourcePageIndex] = bookmark;
            }

            // The heading row of each page, which the page's other bookmarks hang under.
            var rowByPosition = new Dictionary<int, BookmarkReviewRow>();
            var rowsInOrder = new BookmarkReviewRow[usable.Count];

            // Two passes, because a heading can come after its page's other bookmarks in the list,
            // and it must exist before they can point at it.
            for (var j = 0; j < usable.Count; j++)
            {
                var bookmark = usable[j];
                // Identity, not level, decides the heading, so exactly one row per page gets a
                // null pageOwner.
                if (ReferenceEquals(shallowestPerPage[bookmark.SourcePageIndex], bookmark))
                {
                    var row = new BookmarkReviewRow(section, bookmark, pageOwner: null, OnRowChanged);
                    rowByPosition[bookmark.SourcePageIndex] = row;
                    rowsInOrder[j] = row;
                }
            }

            for (var j = 0; j < usable.Count; j++)
            {
                if (rowsInOrder[j] is not null)
                    continue;

                var bookmark = usable[j];
                // rowByPosition always has this page, since the first pass gave every usable page
                // a heading.
                rowsInOrder[j] = new BookmarkReviewRow(section, bookmark, rowByPosition[bookmark.SourcePageIndex], OnRowChanged);
            }

            // rowsInOrder keeps the file's own bookmark order, so a child row can be listed before
            // its heading.
            foreach (var row in rowsInOrder)
            {
                items.Add(row);
                _rows.Add(row);
            }
        }

        Items = items;

        // _rows never changes after construction, so this command's availability is fixed; the
        // untick command is re-evaluated on every row change instead.
        TickAllAtLevelCommand = new RelayCommand(TickAllAtLevel, () => _rows.Count > 0);
        UntickAllCommand = new RelayCommand(UntickAll, () => _rows.Any(r => r.Split));

        // FirstOrDefault, not the indexer: a document with nothing to review leaves _rows empty.
        _selectedRow = _rows.FirstOrDefault();
        // Set through the fields rather than the properties, so no change notifications are raised
        // while the view model is still being built.
        _selectedItem = _selectedRow;
    }

    public IReadOnlyList<BookmarkReviewFile> Files { get; }

    /// <summary>The sections and rows, as one list.</summary>
    public IReadOnlyList<object> Items { get; }

    public IReadOnlyList<BookmarkReviewRow> Rows => _rows;

    /// <remarks>
    /// Typed as <c>object</c> because the list holds section headings as well as rows; only a row becomes
    /// <see cref="SelectedRow"/>.
    /// </remarks>
    public object SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Setting the same item again returns here, so the list echoing the selection back
            // does nothing further.
            if (!SetProperty(ref _selectedItem, value))
                return;

            if (value is BookmarkReviewRow row)
                SelectedRow = row;

            // Anything else is a section heading or null; neither is anything to act on, so keep the row
            // selected before it.
        }
    }

    public BookmarkReviewRow SelectedRow
    {
        get => _selectedRow;
        private set
        {
            if (!SetProperty(ref _selectedRow, value))
                return;

            // Both read SelectedRow, so they are refreshed here; selecting a heading raises
            // neither.
            OnPropertyChanged(nameof(TickAllLabel));
            OnPropertyChanged(nameof(PreviewCaption));
        }
    }

    public string PreviewCaption
    {
        get
        {
            var row = SelectedRow;
            // Empty with no row selected, as when no file has a usable bookmark.
            return row is null ? "" : row.Section.File.FileName + " · " + row.PageText;
        }
    }

    /// <summary>The selected row's level, or 0 with no row selected.</summary>
    public int TickLevel => SelectedRow?.Level ?? 0;

    /// <summary>
    /// Levels are zero-based here and shown one-based: a selected row at level 1 gives "level 2".
    /// </summary>
    public string TickAllLabel => TickLevel == 0
        ? "Ticks every top-level bookmark in every file"
        : $"Ticks every level {TickLevel + 1} bookmark in every file (the selected row's level)";

    public IRelayCommand TickAllAtLevelCommand { get; }
    public IRelayCommand UntickAllCommand { get; }

    /// <summary>What importing these choices makes, for the window's summary line.</summary>
    public string Summary
    {
        get
        {
            var documents = DocumentCount();
            var files = Files.Count;
            return $"Makes {BookmarkReviewSection.Count(documents, "document")} from {BookmarkReviewSection.Count(files, "file")}.";
        }
    }

    /// <summary>Documents that importing these choices will produce.</summary>
    public int DocumentCount()
    {
        // Each file is counted on its own, since the same page index in two files is two different
        // breaks.
        var total = 0;
        foreach (var file in Files)
        {
            // A set, so two ticked rows on one page make a single break. Example: ticks on pages
            // 0, 5 and 5 give breaks {0, 5} and 2 documents; ticks on 3 and 7 give 3; no ticks
            // give 1.
            var breaks = new HashSet<int>();
            foreach (var row in _rows)
            {
                if (row.Split && row.Section.File == file)
                    breaks.Add(row.Bookmark.SourcePageIndex);
            }

            // Page 0 always starts the first document.
            total += breaks.Count + (breaks.Contains(0) ? 0 : 1);
        }

        return total;
    }

    /// <summary>
    /// Rows that can't split are left out of the choices altogether.
    /// </summary>
    public IReadOnlyList<BookmarkChoice> ToChoices() => _rows
        .Where(r => r.CanSplit)
        .Select(r => r.ToChoice())
        .ToList();

    /// <summary>Ticks or unticks the selected row — what Space does on the list.</summary>
    public void ToggleSelected()
    {
        var row = SelectedRow;
        // Rows that can't split ignore the toggle, matching their disabled checkbox.
        if (row is not null && row.CanSplit)
            row.Split = !row.Split;
    }

    private void TickAllAtLevel()
    {
        var level = TickLevel;
        // Runs over every file, not just the selected row's; rows at other levels keep their
        // state.
        foreach (var row in _rows)
        {
            if (row.Level == level && row.CanSplit)
                row.Split = true;
        }
    }

    private void UntickAll()
    {
        // Unticks every row, whether or not it can split.
        foreach (var row in _rows)
            row.Split = false;
    }

    private void OnRowChanged()
    {
        OnPropertyChanged(nameof(Summary));
        // The command is assigned only after all rows are built, so the null check keeps a change
        // reported during construction from throwing.
        UntickAllCommand?.NotifyCanExecuteChanged();
    }
}
