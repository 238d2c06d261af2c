namespace SelsaRel.Core.Unitization;

/// <summary>One document: its included pages in order, the family it belongs to and its place
/// there. Excluded pages between its first and last page are not among its pages.</summary>
public sealed class DocumentUnit
{
    internal DocumentUnit(int index, int[] pageIndices, int familyIndex, int ordinalInFamily, int firstProductionOrdinal)
    {
        Index = index;
        PageIndices = pageIndices;
        FamilyIndex = familyIndex;
        OrdinalInFamily = ordinalInFamily;
        FirstProductionOrdinal = firstProductionOrdinal;
    }

    public int Index { get; }
    public int[] PageIndices { get; }
    public int FirstPage => PageIndices[0];
    public int LastPage => PageIndices[^1];
    public int PageCount => PageIndices.Length;
    public int FamilyIndex { get; }

    /// <summary>0 for the family's parent, then 1, 2… for its attachments.</summary>
    public int OrdinalInFamily { get; }

    public bool IsAttachment => OrdinalInFamily > 0;
    public int FirstProductionOrdinal { get; }

    /// <summary>The page index of the document's <paramref name="ordinal"/>th page.</summary>
    public int PageAt(int ordinal) => PageIndices[ordinal];
}
