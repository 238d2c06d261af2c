/*
 * Presents one row of the document list for the document at DocumentIndex, and reads every column
 * live from the shared SessionContext. When the index lies past the current document count,
 * Document is null and the document columns turn empty, so a row can outlive a shrinking list.
 * Refresh makes bindings reread every property. OnRealized and OnUnrealized add the row to and
 * remove it from the context's RealizedDocuments.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.App.ViewModels;

public sealed class DocumentRowViewModel : ObservableObject, IRealizable
{
    private readonly SessionContext _context;

    public DocumentRowViewModel(SessionContext context, int documentIndex)
    {
        _context = context;
        DocumentIndex = documentIndex;
    }

    public int DocumentIndex { get; }
    /// <summary>
    /// The index is zero-based and the shown number one-based: index 0 shows as Number(1).
    /// </summary>
    public string Number => SessionContext.Number(DocumentIndex + 1);
    /// <summary>
    /// Any non-attachment reads "Parent" here, while Relation below separates parents that have
    /// attachments from standalone documents.
    /// </summary>
    public string Type => Document is { IsAttachment: true } ? "↳ Attachment" : Document is null ? "" : "Parent";

    /// <summary>
    /// A non-attachment counts as Parent only when its family holds more than one document.
    /// </summary>
    public DocumentRelation Relation => Document switch
    {
        { IsAttachment: true } => DocumentRelation.Attachment,
        { } document when _context.Index.Families[document.FamilyIndex].DocumentCount > 1 => DocumentRelation.Parent,
        { } => DocumentRelation.Standalone,
        null => DocumentRelation.None,
    };
    public string BegDoc => Document is null ? "" : _context.Numbering.GetBegDoc(DocumentIndex);
    public string EndDoc => Document is null ? "" : _context.Numbering.GetEndDoc(DocumentIndex);
    public string BegAttach => Document is null ? "" : _context.Numbering.GetBegAttach(DocumentIndex);
    public string EndAttach => Document is null ? "" : _context.Numbering.GetEndAttach(DocumentIndex);
    public string ParentId => Document is null ? "" : FamilyIds.ParentId(_context.Numbering, DocumentIndex);
    /// <summary>
    /// The same attachment IDs feed the cell, through CellText with 256, and the tooltip, through
    /// ToolTipText.
    /// </summary>
    public string AttachIds => Document is null
        ? ""
        : FamilyIds.CellText(FamilyIds.AttachIds(_context.Numbering, DocumentIndex), 256);
    public string AttachIdsToolTip => Document is null
        ? ""
        : FamilyIds.ToolTipText(FamilyIds.AttachIds(_context.Numbering, DocumentIndex));
    public string PageCount => Document is null ? "" : SessionContext.Number(Document.PageCount);

    /// <summary>
    /// The Title column text: the title of the first page.
    /// </summary>
    public string Title => Document is null ? "" : _context.Session.Pages[Document.FirstPage].Title ?? "";
    public string Source => Document is null ? "" : _context.SourceName(_context.Session.Pages[Document.FirstPage].SourceId);
    public string Custodian => Document is null
        ? ""
        : _context.Source(_context.Session.Pages[Document.FirstPage].SourceId)?.Custodian ?? "";

    /// <summary>
    /// The document's name.
    /// </summary>
    public string Name => _context.NameOf(DocumentIndex)?.Name ?? "";
    /// <summary>
    /// The name columns come from NameOf and do not check Document; a missing name gives empty text
    /// and false flags.
    /// </summary>
    public bool NameIsFallback => _context.NameOf(DocumentIndex) is { IsTyped: false };

    public bool NameWasAdjusted => _context.NameOf(DocumentIndex) is { WasAdjusted: true };

    /// <summary>
    /// An adjusted name with a note shows the note, and a typed name shows no tooltip. Anything
    /// else, including an adjusted name without a note, shows the fallback hint.
    /// </summary>
    public string NameToolTip => _context.NameOf(DocumentIndex) is { } name
        ? name.WasAdjusted && name.Note != null ? name.Note
        : name.IsTyped ? null
        : "Not named yet: the export uses its file's name"
        : null;

    public string Folder => _context.NameOf(DocumentIndex)?.Folder ?? "";
    /// <summary>
    /// Source page indexes are zero-based, so one is added for display.
    /// </summary>
    public string FirstSourcePage => Document is null ? "" : SessionContext.Number(_context.Session.Pages[Document.FirstPage].SourcePageIndex + 1);
    public int FirstPage => Document?.FirstPage ?? -1;

    private DocumentUnit Document
    {
        get
        {
            var documents = _context.Index.Documents;
            // The count check lets a row whose document is gone read as empty instead of indexing
            // past the list.
            return DocumentIndex < documents.Count ? documents[DocumentIndex] : null;
        }
    }

    public override string ToString()
    {
        if (Document is null)
            return "Document " + Number;
        // Outside split-name mode the text leads with family role and numbering; in split-name
        // mode it leads with the name, its fallback state and the source page.
        if (!_context.IsSplitName)
            return
                $"Document {Number}, {(Document.IsAttachment ? "attachment" : "parent")}, {BegDoc} to {EndDoc}, {PageCount} pages"
                + (Title.Length > 0 ? ", " + Title : "");
        return $"Document {Number}, {Name}{(NameIsFallback ? " (not named yet)" : "")}, {PageCount} pages, from {Source} page {FirstSourcePage}";
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
    public void OnRealized() => _context.RealizedDocuments.Add(this);
    public void OnUnrealized() => _context.RealizedDocuments.Remove(this);
}
