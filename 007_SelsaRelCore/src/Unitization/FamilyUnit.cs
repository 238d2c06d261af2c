namespace SelsaRel.Core.Unitization;

/// <summary>A parent document and the attachments that follow it, as a run of documents.</summary>
public sealed class FamilyUnit
{
    internal FamilyUnit(int index, int firstDocument, int lastDocument, int pageCount, int firstProductionOrdinal)
    {
        Index = index;
        FirstDocument = firstDocument;
        LastDocument = lastDocument;
        PageCount = pageCount;
        FirstProductionOrdinal = firstProductionOrdinal;
    }

    public int Index { get; }
    public int FirstDocument { get; }
    public int LastDocument { get; }
    public int DocumentCount => LastDocument - FirstDocument + 1;
    public int AttachmentCount => DocumentCount - 1;
    public int PageCount { get; }
    public int FirstProductionOrdinal { get; }
}
