/*
 * Derives documents and families from the page marks in one pass. Excluded pages belong to no
 * document and get no production ordinal; a break on an excluded page carries over to the next
 * included page, where the stronger of the carried and the page's own break applies (a document
 * break outranks an attachment break). The first included page always starts a document. A
 * document break starts a family whose first document is the parent; an attachment break starts an
 * attachment in the current family.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Unitization;

/// <summary>The documents and families a page list makes, with lookups by page and by production
/// ordinal. Built once; a later edit needs a new index.</summary>
public sealed class UnitizationIndex
{
    private readonly int[] _documentOfPage;
    /// <summary>The document holding each page or, for an excluded page, the last one before it.</summary>
    private readonly int[] _documentAtOrBefore;
    private readonly int[] _ordinalOfPage;
    private readonly int[] _pageAtOrdinal;
    private readonly BreakType[] _effective;
    private readonly DocumentUnit[] _documents;
    private readonly FamilyUnit[] _families;

    private UnitizationIndex(int[] documentOfPage, int[] documentAtOrBefore, int[] ordinalOfPage, int[] pageAtOrdinal,
        BreakType[] effective, DocumentUnit[] documents, FamilyUnit[] families)
    {
        _documentOfPage = documentOfPage;
        _documentAtOrBefore = documentAtOrBefore;
        _ordinalOfPage = ordinalOfPage;
        _pageAtOrdinal = pageAtOrdinal;
        _effective = effective;
        _documents = documents;
        _families = families;
        AttachmentCount = documents.Count(d => d.IsAttachment);
    }

    public IReadOnlyList<DocumentUnit> Documents => _documents;
    public IReadOnlyList<FamilyUnit> Families => _families;
    public int PageCount => _documentOfPage.Length;
    public int IncludedPageCount => _pageAtOrdinal.Length;
    public int AttachmentCount { get; }

    public static UnitizationIndex Build(IReadOnlyList<PageRecord> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        var documentOfPage = new int[pages.Count];
        var documentAtOrBefore = new int[pages.Count];
        var ordinalOfPage = new int[pages.Count];
        var effective = new BreakType[pages.Count];
        var included = new List<int>(pages.Count);
        var documentPages = new List<List<int>>();
        var documentFamily = new List<int>();
        var familyFirst = new List<int>();
        var carried = BreakType.None;
        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            documentAtOrBefore[i] = documentPages.Count - 1;
            if (page.Excluded)
            {
                documentOfPage[i] = -1;
                ordinalOfPage[i] = -1;
                carried = Stronger(carried, page.Break);
                continue;
            }

            var opens = included.Count == 0 ? BreakType.Document : Stronger(carried, page.Break);
            carried = BreakType.None;
            effective[i] = opens;
            if (opens == BreakType.Document)
                familyFirst.Add(documentPages.Count);
            if (opens != BreakType.None)
            {
                documentPages.Add([]);
                documentFamily.Add(familyFirst.Count - 1);
            }

            documentOfPage[i] = documentAtOrBefore[i] = documentPages.Count - 1;
            ordinalOfPage[i] = included.Count;
            documentPages[^1].Add(i);
            included.Add(i);
        }

        var documents = new DocumentUnit[documentPages.Count];
        for (var d = 0; d < documents.Length; d++)
        {
            var family = documentFamily[d];
            var pageIndices = documentPages[d].ToArray();
            documents[d] = new DocumentUnit(d, pageIndices, family, d - familyFirst[family], ordinalOfPage[pageIndices[0]]);
        }

        var families = new FamilyUnit[familyFirst.Count];
        for (var f = 0; f < families.Length; f++)
        {
            var first = familyFirst[f];
            var last = f + 1 < familyFirst.Count ? familyFirst[f + 1] - 1 : documents.Length - 1;
            var pageCount = 0;
            for (var d = first; d <= last; d++)
                pageCount += documents[d].PageCount;
            families[f] = new FamilyUnit(f, first, last, pageCount, documents[first].FirstProductionOrdinal);
        }

        return new UnitizationIndex(documentOfPage, documentAtOrBefore, ordinalOfPage, included.ToArray(), effective, documents, families);
    }

    /// <summary>The document holding the page, or -1 for an excluded page.</summary>
    public int DocumentOfPage(int pageIndex) => _documentOfPage[pageIndex];

    /// <summary>The page's 0-based position within its document, or -1 for an excluded page.</summary>
    public int OrdinalInDocument(int pageIndex)
    {
        var document = _documentOfPage[pageIndex];
        return document < 0 ? -1 : _ordinalOfPage[pageIndex] - _documents[document].FirstProductionOrdinal;
    }

    /// <summary>The page's 0-based position among the included pages, or -1 for an excluded page.</summary>
    public int ProductionOrdinal(int pageIndex) => _ordinalOfPage[pageIndex];

    public int PageAtProductionOrdinal(int ordinal) => _pageAtOrdinal[ordinal];

    /// <summary>The break the page opens once carried and forced breaks are applied; None for an
    /// excluded page.</summary>
    public BreakType EffectiveBreak(int pageIndex) => _effective[pageIndex];

    /// <summary>The document holding the page or, for an excluded page, the last one before it;
    /// -1 when there is none.</summary>
    public int FindDocumentAtOrBefore(int pageIndex) => _documentAtOrBefore[pageIndex];

    /// <summary>The family of <see cref="FindDocumentAtOrBefore"/>, or -1.</summary>
    public int FindFamilyAtOrBefore(int pageIndex)
    {
        var document = FindDocumentAtOrBefore(pageIndex);
        return document < 0 ? -1 : _documents[document].FamilyIndex;
    }

    /// <summary>The first document that starts after the page, or -1.</summary>
    public int FindNextDocument(int pageIndex)
    {
        var document = FindDocumentAtOrBefore(pageIndex) + 1;
        return document < _documents.Length ? document : -1;
    }

    /// <summary>A document break outranks an attachment break, which outranks none.</summary>
    private static BreakType Stronger(BreakType a, BreakType b)
        => a == BreakType.Document || b == BreakType.Document ? BreakType.Document
            : a == BreakType.Attachment || b == BreakType.Attachment ? BreakType.Attachment
            : BreakType.None;
}
