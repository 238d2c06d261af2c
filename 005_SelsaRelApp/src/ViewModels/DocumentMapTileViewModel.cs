/*
 * Presents one document as a map tile. Every displayed value is read live from the session index
 * through DocumentIndex, so a tile survives a repack by being repointed rather than rebuilt.
 * Construction and Repoint both ask the map for a thumbnail. Release marks the tile and cancels
 * the loader's work for it, and the loader hands a finished image back through SetThumbnail. The
 * tooltip, the screen-reader name, the ID range and the parent and attachment IDs all read
 * numbering through guards that turn a failed read into empty text. The Go and RunOnDocument
 * commands act on the document's first page.
 */
using System.Text;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Model;
using SelsaRel.Core.Unitization;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// A tile in the document map - who this document is, its page count, whether it is flagged, and
/// the current-document outline.
/// </summary>
public sealed partial class DocumentMapTileViewModel : ObservableObject
{
    private readonly DocumentMapViewModel _map;
    private ImageSource? _thumbnail;
    /// <summary>
    /// Set by Release; once set, WantsThumbnail stays false for the rest of this tile's life.
    /// </summary>
    private bool _released;

    public DocumentMapTileViewModel(DocumentMapViewModel map, int document, bool firstInRow, int rowIndex, int columnIndex)
    {
        _map = map;
        DocumentIndex = document;
        IsFirstInRow = firstInRow;
        RowIndex = rowIndex;
        ColumnIndex = columnIndex;
        // Asked only after the position fields are assigned, so the request is made for this
        // tile's document.
        _map.EnsureThumbnail(this);
    }

    /// <summary>Index of this document in the unitization index.</summary>
    public int DocumentIndex { get; private set; }
    /// <summary>First tile of its row.</summary>
    public bool IsFirstInRow { get; private set; }
    public int RowIndex { get; private set; }
    /// <summary>Zero-based offset within the row.</summary>
    public int ColumnIndex { get; private set; }

    /// <summary>
    /// A page thumbnail (thumbnail mode only). Null until the background loader renders it.
    /// </summary>
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set => SetProperty(ref _thumbnail, value);
    }

    /// <summary>The thumbnail the loader wants for this tile.</summary>
    internal RenderRequest? Requested { get; set; }

    /// <summary>The cancellation source of the tile's in-flight render, if any.</summary>
    internal CancellationTokenSource? Loading { get; set; }

    /// <summary>
    /// False once the tile is released or while the map is in diagram mode.
    /// </summary>
    internal bool WantsThumbnail => !_released && !_map.IsDiagram;

    internal PageRecord? FirstPageRecord
    {
        get
        {
            var unit = Unit;
            // Null when the index no longer holds this document, for instance after it shrank.
            return unit is null ? null : Context.Session.Pages[unit.FirstPage];
        }
    }

    /// <summary>The session's key gesture lookup.</summary>
    public KeyGestureLookup Shortcuts => Context.Shortcuts;

    /// <summary>
    /// The first page of this tile's document, or <c>-1</c> for a tile whose document has vanished.
    /// </summary>
    public int FirstPage => Unit?.FirstPage ?? -1;

    /// <summary>
    /// The gap kind depends on whether this tile starts a family and whether it opens its row.
    /// </summary>
    public TileGap Gap => DocumentMapLayout.GapOf(familyStart: !IsAttachment, firstInRow: IsFirstInRow);

    /// <summary>
    /// The gap this tile draws: a continuation takes the row's fitted gap, every other gap the
    /// metrics' width.
    /// </summary>
    public double GapWidth => Gap == TileGap.Continuation ? _map.FitRow(continuation: true).Item2 : _map.Metrics.GapWidth(Gap);

    /// <summary>Whether this tile's gap draws a connector.</summary>
    public bool HasConnector => Gap is TileGap.Attachment or TileGap.Continuation;

    /// <summary>True for a family's parent - every unit that is not an attachment.</summary>
    public bool IsFamilyStart => Unit is { IsAttachment: false };

    public bool IsAttachment => Unit is { IsAttachment: true };

    /// <summary>
    /// A parent is a non-attachment whose family holds more than one document; a one-document
    /// family is stand-alone and shows the dash instead.
    /// </summary>
    public bool IsParent => Unit is { IsAttachment: false } u && Context.Index.Families[u.FamilyIndex].DocumentCount > 1;

    /// <summary>
    /// A document marked as an attachment that nevertheless starts a family, because the page
    /// before it is excluded or it is the first page. Its tooltip says so.
    /// </summary>
    public bool IsOrphanAttachment => FamilyIds.IsMarkedAttachmentStartingFamily(Context.Session.Pages, Context.Index, DocumentIndex);

    /// <summary>
    /// The parent tag: a multi-document parent that is not an orphan attachment.
    /// </summary>
    public bool ShowsParentTag => IsParent && !IsOrphanAttachment;

    /// <summary>"---" on a standalone single-document family.</summary>
    public bool ShowsDash => IsFamilyStart && !IsParent && !IsOrphanAttachment;

    /// <summary>"ATTACH n"; empty for a family parent.</summary>
    public string AttachText => Unit is { IsAttachment: true } u ? $"ATTACH {SessionContext.Number(u.OrdinalInFamily)}" : "";

    /// <summary>
    /// The parent's id this attachment belongs to (empty for a family parent, or when it cannot
    /// be read).
    /// </summary>
    public string ParentId => IsAttachment
        ? NumberingChecks.TryGet(() => FamilyIds.ParentId(Context.Numbering, DocumentIndex)) ?? ""
        : "";

    /// <summary>
    /// Each read re-runs the guarded parent-ID lookup; an unreadable ID counts as no parent ID.
    /// </summary>
    public bool HasParentId => ParentId.Length > 0;

    /// <summary>
    /// The BegDoc value - empty when there is no document or the value cannot be read
    /// (<see cref="NumberingChecks"/>).
    /// </summary>
    public string BegDoc => Unit is not null ? NumberingChecks.TryGet(() => Context.Numbering.GetBegDoc(DocumentIndex)) ?? "" : "";

    /// <summary>
    /// One page gives "1 p", twelve give "12 pp", and a vanished document gives empty text.
    /// </summary>
    public string PageCountText => Unit is { } u ? PagesShort(u.PageCount) : "";

    /// <summary>
    /// The line under the identity tags: the first page's title, or its source name when it has
    /// no title.
    /// </summary>
    public string SecondLine
    {
        get
        {
            var page = FirstPageRecord;
            if (page is null)
            {
                return "";
            }

            // A title made only of spaces passes the emptiness check and trims to an empty line
            // instead of falling back to the source name.
            return !string.IsNullOrEmpty(page.Title) ? page.Title.Trim() : Context.SourceName(page.SourceId);
        }
    }

    /// <summary>
    /// Recounts the flagged pages on every read.
    /// </summary>
    public bool HasFlag => FlaggedPages > 0;

    /// <summary>True while this tile is the document the reader is on.</summary>
    public bool IsCurrent => DocumentIndex == _map.CurrentDocument && Unit is not null;

    /// <summary>True while this tile's first page is unavailable.</summary>
    public bool IsUnavailable => Unit is { } u && Context.IsPageUnavailable(Context.Session.Pages[u.FirstPage]);

    /// <summary>The tooltip: who this document is, its ID range and page count, and any flagged pages.</summary>
    public string ToolTipText
    {
        get
        {
            if (Unit is not { } unit)
            {
                return "";
            }

            // For example: "Doc #42 · attachment 2 of doc #40", with both numbers one-based.
            var text = new StringBuilder("Doc #").Append(N(DocumentIndex + 1)).Append(" · ").Append(RelationDescription(unit, "doc #"));
            // The ID range, joined by an en dash, followed by the short page count.
            text.AppendLine().Append(RangeText(" – ")).Append(" · ").Append(PagesShort(unit.PageCount));
            if (HasParentId)
            {
                text.AppendLine().Append("Parent: ").Append(ParentId);
            }

            var attachIds = AttachIdsText("; ");
            if (attachIds.Length > 0)
            {
                text.AppendLine().Append("Attachments: ").Append(attachIds);
            }

            // The first page of the unit, taken straight from the session's pages for the title
            // and source line.
            var first = Context.Session.Pages[unit.FirstPage];
            text.AppendLine();
            if (!string.IsNullOrEmpty(first.Title))
            {
                // The title is wrapped in curly quotes and trimmed.
                text.Append('“').Append(first.Title!.Trim()).Append("” · ");
            }
            text.Append(Context.SourcePageText(first));

            var flagged = FlaggedPages;
            if (flagged > 0)
            {
                text.AppendLine().Append(N(flagged)).Append(flagged == 1 ? " flagged page" : " flagged pages");
            }

            // The hint names the user's current shortcuts, falling back to Space and E when none
            // is bound.
            if (IsOrphanAttachment)
            {
                text.AppendLine().Append("Marked as an attachment, but it starts a family: the page before it is excluded or ")
                    .Append("it is the first page. ").Append(Key("MarkDocument", "Space"))
                    .Append(" makes it a parent; ").Append(Key("ToggleExclude", "E"))
                    .Append(" on the excluded parent page includes it.");
            }

            return text.ToString();
        }
    }

    /// <summary>Screen-reader announcement: the document number, its relation, ids, range, page count, and whether it is flagged or current.</summary>
    public string AutomationName
    {
        get
        {
            if (Unit is not { } unit)
            {
                // A vanished document still gets a name, so the tile is never announced as blank.
                return $"Document {SessionContext.Number(DocumentIndex + 1)}";
            }

            var parts = new List<string>(7) { $"Document {SessionContext.Number(DocumentIndex + 1)}", RelationDescription(unit, "document ") };
            if (HasParentId)
            {
                parts.Add($"parent {ParentId}");
            }

            var attachIds = AttachIdsText(", ");
            if (attachIds.Length > 0)
            {
                parts.Add($"attachments {attachIds}");
            }

            var range = RangeText(" to ");
            if (range.Length > 0)
            {
                parts.Add(range);
            }

            // Spelled out as "1 page" or "N pages", unlike the short form on the tile.
            parts.Add($"{SessionContext.Number(unit.PageCount)} {(unit.PageCount == 1 ? "page" : "pages")}");
            if (HasFlag)
            {
                parts.Add("flagged");
            }

            if (IsCurrent)
            {
                parts.Add("current");
            }

            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Generates GoCommand. A vanished document has FirstPage -1, which the map's GoTo ignores.
    /// </summary>
    [RelayCommand]
    private void Go() => _map.GoTo(FirstPage);

    [RelayCommand]
    private void RunOnDocument(CommandId command)
    {
        // Skips a vanished document, whose first page is -1.
        if (FirstPage >= 0)
        {
            Context.ExecuteOnPage(FirstPage, command, "the map's menu");
        }
    }

    private SessionContext Context => _map.Context;

    private DocumentUnit? Unit
    {
        get
        {
            var documents = Context.Index.Documents;
            // Bounds-checked, because a repack or edit can leave DocumentIndex beyond the current
            // index.
            return DocumentIndex >= 0 && DocumentIndex < documents.Count ? documents[DocumentIndex] : null;
        }
    }

    private int FlaggedPages
    {
        get
        {
            if (Unit is not { } unit)
            {
                return 0;
            }

            var pages = Context.Session.Pages;
            var flagged = 0;
            // Counts over the unit's page indices, so only pages belonging to this document are
            // examined.
            foreach (var page in unit.PageIndices)
            {
                if (pages[page].Flagged)
                {
                    flagged++;
                }
            }

            return flagged;
        }
    }

    public override string ToString() => AutomationName;

    /// <summary>
    /// Reuse the tile at a new document (the row was rebuilt); every property notifies at once
    /// through an empty property name.
    /// </summary>
    internal void Repoint(int document, bool firstInRow, int rowIndex, int columnIndex)
    {
        DocumentIndex = document;
        IsFirstInRow = firstInRow;
        RowIndex = rowIndex;
        ColumnIndex = columnIndex;
        // One empty-name notification refreshes every binding for the new document.
        OnPropertyChanged(string.Empty);
        // The previous document's thumbnail no longer applies, so a request is made for the new
        // one.
        _map.EnsureThumbnail(this);
    }

    internal void SetThumbnail(ImageSource image) => Thumbnail = image;

    internal void NotifyCurrent()
    {
        // AutomationName ends with "current", so it changes along with IsCurrent.
        OnPropertyChanged(nameof(IsCurrent));
        OnPropertyChanged(nameof(AutomationName));
    }

    internal void Release()
    {
        _released = true;
        _map.Loader.Cancel(this);
    }

    /// <summary>The attachment IDs of this family, joined by the separator, or empty for an attachment or when they cannot be read.</summary>
    private string AttachIdsText(string separator)
    {
        // Only a family start lists attachment IDs; an attachment gets empty text.
        if (!IsFamilyStart)
        {
            return "";
        }

        // Any failure while reading the IDs becomes empty text, which callers treat as "no
        // attachments line".
        try
        {
            return FamilyIds.ListWithMore(FamilyIds.AttachIds(Context.Numbering, DocumentIndex), count: 5, separator: separator);
        }
        catch (Exception)
        {
            return "";
        }
    }

    private string RelationDescription(DocumentUnit unit, string documentWord)
    {
        var family = Context.Index.Families[unit.FamilyIndex];
        if (unit.IsAttachment)
        {
            // One-based: a family whose first document is index 39 reads "of doc #40".
            var start = family.FirstDocument + 1;
            return $"attachment {N(unit.OrdinalInFamily)} of {documentWord}{N(start)}";
        }

        // A family of 3 documents with 2 attachments gives "parent of 2 attachments"; one document
        // gives "stand-alone". An orphan attachment heading that 3-document family gives "marked
        // attachment but starts a family (parent of 2 attachments)".
        var base_ = family.DocumentCount > 1
            ? $"parent of {N(family.AttachmentCount)} attachment{(family.AttachmentCount == 1 ? "" : "s")}"
            : "stand-alone";
        return IsOrphanAttachment ? $"marked attachment but starts a family{(family.DocumentCount > 1 ? $" ({base_})" : "")}" : base_;
    }

    private string RangeText(string separator)
    {
        var first = BegDoc;
        var last = NumberingChecks.TryGet(() => Context.Numbering.GetEndDoc(DocumentIndex)) ?? "";
        // For BegDoc A001 and EndDoc A003 this gives "A001 – A003". An equal or unreadable end
        // gives just "A001", and an unreadable begin gives the end alone, possibly empty.
        return first.Length == 0 ? last : last.Length == 0 || last == first ? first : $"{first}{separator}{last}";
    }

    /// <summary>
    /// Uses the bound gesture when there is one and the fallback key otherwise.
    /// </summary>
    private string Key(string command, string fallback) =>
        Shortcuts[command] is { Length: > 0 } k ? k : fallback;

    private static string PagesShort(int pages) => pages == 1 ? "1 p" : $"{N(pages)} pp";

    private static string N(int value) => SessionContext.Number(value);
}
