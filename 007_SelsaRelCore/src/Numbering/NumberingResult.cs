/*
 * Turns a numbering schema and a unitization index into production ids: page and document ids,
 * begin and end ranges, parent and attachment ids, and titles. Each id is computed on demand
 * according to the schema level. The longest-document and most-attachments counts, the source-name
 * table and the reverse lookup are cached on first use, so the schema and index must not change
 * afterwards. FindPageById reverses the formatting by parsing where it can, confirming each
 * candidate by regenerating its id, and otherwise falls back to a table of all generated ids.
 */
using System.Globalization;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Numbering;

public sealed class NumberingResult
{
    /// <summary>
    /// These caches are filled on first use; -1 marks the two counts as not yet computed.
    /// </summary>
    private Dictionary<string, int>? _pageIdLookup;
    private SourceNaming? _sourceNaming;
    private int _longestDocument = -1;
    private int _mostAttachments = -1;

    public NumberingResult(NumberingSchema schema, UnitizationIndex index, NamingContext? naming = null)
    {
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        Index = index ?? throw new ArgumentNullException(nameof(index));
        Naming = naming;
    }

    public NamingContext? Naming { get; }
    public NumberingSchema Schema { get; }
    public UnitizationIndex Index { get; }

    public long LastNumber
    {
        get
        {
            // Each branch gives the number of the last unit, or StartNumber - 1 when there are no
            // units. At family level under FirstPageBates, the last family's base is its first
            // page's ordinal, so start 1 with a last family beginning at ordinal 41 gives 42.
            return Schema.Level switch
            {
                NumberingLevel.Page => Schema.StartNumber + Index.IncludedPageCount - 1,
                NumberingLevel.Document => Schema.StartNumber + Index.Documents.Count - 1,
                NumberingLevel.Family => Index.Families.Count == 0
                    ? Schema.StartNumber - 1
                    : FamilyBaseNumber(Index.Families.Count - 1),
                NumberingLevel.SourceName => SourceNames.LastNumber,
                _ => Schema.StartNumber - 1,
            };
        }
    }

    public bool Overflows
    {
        get
        {
            if (Schema.Level == NumberingLevel.SourceName)
            {
                // Source-name numbers are checked against NamePadding; a padding of zero or less
                // sets no width, so nothing can overflow.
                return Schema.NamePadding > 0 && LastNumber > 0 && Digits(LastNumber) > Schema.NamePadding;
            }

            // True when the last number needs more digits than the padding allows. For example,
            // start 1, padding 3 and 1000 pages give 1000, which has four digits.
            return Schema.Padding > 0 && LastNumber >= Schema.StartNumber && Digits(LastNumber) > Schema.Padding;
        }
    }

    public bool HasNameCollisionsResolved => Schema.Level == NumberingLevel.SourceName && SourceNames.Renamed.Count > 0;

    public IReadOnlyList<int> RenamedDocuments => Schema.Level == NumberingLevel.SourceName ? SourceNames.Renamed : [];

    public bool PageSuffixOverflows
    {
        get
        {
            // The highest page suffix is PageStartNumber plus the longest document's page count
            // minus one. With start 1, padding 4 and a 10000-page document it reaches 10000, which
            // has five digits.
            return Schema.Level is not NumberingLevel.Page
                && Schema.IncludePageSuffix
                && Schema.PagePadding > 0
                && LongestDocumentPageCount > 0
                && Digits((long)Schema.PageStartNumber + LongestDocumentPageCount - 1) > Schema.PagePadding;
        }
    }

    public bool AttachmentSuffixOverflows
    {
        get
        {
            // Only family-level ids carry attachment ordinals, so the digit count of the largest
            // AttachmentCount is compared with AttachmentPadding.
            return Schema.Level == NumberingLevel.Family
                && Schema.AttachmentPadding > 0
                && MostAttachmentsInAFamily > 0
                && Digits(MostAttachmentsInAFamily) > Schema.AttachmentPadding;
        }
    }

    public int LongestDocumentPageCount
    {
        get
        {
            if (_longestDocument < 0)
            {
                var longest = 0;
                foreach (var document in Index.Documents)
                {
                    longest = Math.Max(longest, document.PageCount);
                }

                _longestDocument = longest;
            }

            return _longestDocument;
        }
    }

    public int MostAttachmentsInAFamily
    {
        get
        {
            if (_mostAttachments < 0)
            {
                var most = 0;
                foreach (var family in Index.Families)
                {
                    most = Math.Max(most, family.AttachmentCount);
                }

                _mostAttachments = most;
            }

            return _mostAttachments;
        }
    }

    public bool HasDuplicatePageIds
    {
        get
        {
            // Page-level ids and page-suffixed ids differ from page to page; otherwise every page
            // of a multi-page document shares its document id.
            if (Schema.Level == NumberingLevel.Page || Schema.IncludePageSuffix)
            {
                return false;
            }

            return Index.Documents.Any(document => document.PageCount > 1);
        }
    }

    public string GetPageId(int pageIndex)
    {
        if (Schema.Level == NumberingLevel.Page)
        {
            // A page with no production ordinal gets an empty id.
            var ordinal = Index.ProductionOrdinal(pageIndex);
            return ordinal < 0 ? "" : FormatBase(Schema.StartNumber + ordinal);
        }

        var document = Index.DocumentOfPage(pageIndex);
        if (document < 0)
        {
            return "";
        }

        var docId = GetDocId(document);
        if (!Schema.IncludePageSuffix)
        {
            return docId;
        }

        var ordinalInDocument = Index.OrdinalInDocument(pageIndex);
        // At document level, with prefix ABC, padding 7, start 1, separator "." and page padding
        // 4, the third page of the fourth document gives ABC0000004.0003.
        return docId + Schema.PageSeparator + Pad(Schema.PageStartNumber + ordinalInDocument, Schema.PagePadding);
    }

    public string GetDocId(int documentIndex)
    {
        var document = Index.Documents[documentIndex];
        switch (Schema.Level)
        {
            case NumberingLevel.Page:
                return FormatBase(Schema.StartNumber + document.FirstProductionOrdinal);
            case NumberingLevel.Document:
                return FormatBase(Schema.StartNumber + document.Index);
            case NumberingLevel.Family:
            {
                var family = FormatBase(FamilyBaseNumber(document.FamilyIndex));
                // A parent gets the bare family number unless SuffixParent is set, in which case
                // it takes ordinal 0. Family base 12, ordinal 2 and attachment padding 3 give
                // ABC0000012-002.
                if (document.OrdinalInFamily == 0 && !Schema.SuffixParent)
                {
                    return family;
                }

                return family + Schema.AttachmentSeparator + Pad(document.OrdinalInFamily, Schema.AttachmentPadding);
            }
            case NumberingLevel.SourceName:
                return SourceNames.DocId(documentIndex);
            default:
                throw new InvalidOperationException($"Unknown numbering level {Schema.Level}.");
        }
    }

    public string? GetTitle(int documentIndex)
    {
        var first = Index.Documents[documentIndex].FirstPage;
        // Returns null instead of letting TitleOfPage throw when there is no naming context or the
        // page lies beyond it.
        if (Naming is null || first >= Naming.PageCount)
        {
            return null;
        }

        return Naming.TitleOfPage(first);
    }

    public string GetBegDoc(int documentIndex)
    {
        return GetPageId(Index.Documents[documentIndex].FirstPage);
    }

    public string GetEndDoc(int documentIndex)
    {
        return GetPageId(Index.Documents[documentIndex].LastPage);
    }

    public string GetBegAttach(int documentIndex)
    {
        // The attachment range runs from the first page of the family's first document to the last
        // page of its last document. A one-document family can be left blank by option.
        var family = Index.Families[Index.Documents[documentIndex].FamilyIndex];
        if (Schema.BlankAttachRangeForStandalone && family.DocumentCount == 1)
        {
            return "";
        }

        return GetBegDoc(family.FirstDocument);
    }

    public string GetEndAttach(int documentIndex)
    {
        var family = Index.Families[Index.Documents[documentIndex].FamilyIndex];
        if (Schema.BlankAttachRangeForStandalone && family.DocumentCount == 1)
        {
            return "";
        }

        return GetEndDoc(family.LastDocument);
    }

    public string GetParentDocId(int documentIndex)
    {
        var document = Index.Documents[documentIndex];
        // An attachment points at its family's first document as the parent; any other document
        // gets an empty id.
        return document.IsAttachment
            ? GetDocId(Index.Families[document.FamilyIndex].FirstDocument)
            : "";
    }

    public IReadOnlyList<string> GetAttachmentDocIds(int documentIndex)
    {
        var document = Index.Documents[documentIndex];
        if (document.IsAttachment)
        {
            return [];
        }

        var family = Index.Families[document.FamilyIndex];
        if (family.DocumentCount <= 1)
        {
            return [];
        }

        // A family's documents sit consecutively from FirstDocument, so the attachments are the
        // DocumentCount - 1 indexes that follow it.
        var docIds = new string[family.DocumentCount - 1];
        for (var i = 0; i < docIds.Length; i++)
        {
            docIds[i] = GetDocId(family.FirstDocument + 1 + i);
        }

        return docIds;
    }

    /// <summary>
    /// Returns the page index for an id, ignoring case and surrounding whitespace, or -1 when no
    /// page matches.
    /// </summary>
    public int FindPageById(string? pageId)
    {
        if (string.IsNullOrWhiteSpace(pageId))
        {
            return -1;
        }

        pageId = pageId.Trim();

        if (Schema.Level == NumberingLevel.Page)
        {
            // Page-level ids are not checked by a round trip: the text between prefix and suffix
            // is read as a number. With prefix ABC and start 1, both ABC0000005 and ABC5 find the
            // page at ordinal 4. NumberStyles.None rejects signs and spaces.
            if (pageId.StartsWith(Schema.Prefix, StringComparison.OrdinalIgnoreCase)
                && pageId.EndsWith(Schema.Suffix, StringComparison.OrdinalIgnoreCase)
                && pageId.Length > Schema.Prefix.Length + Schema.Suffix.Length)
            {
                var inner = pageId.AsSpan(Schema.Prefix.Length,
                    pageId.Length - Schema.Prefix.Length - Schema.Suffix.Length);
                if (long.TryParse(inner, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                {
                    var ordinal = number - Schema.StartNumber;
                    if (ordinal is >= 0 and var included && included < Index.IncludedPageCount)
                    {
                        return Index.PageAtProductionOrdinal((int)included);
                    }
                }
            }

            return -1;
        }

        // Negative start numbers format with a minus sign that the digit scans cannot read, so
        // such schemas use the table of generated ids instead.
        if (Schema.Level == NumberingLevel.SourceName && Schema.PageStartNumber >= 0)
        {
            return FindNamed(pageId);
        }

        if (Schema.Level != NumberingLevel.SourceName && Schema.StartNumber >= 0 && Schema.PageStartNumber >= 0)
        {
            return FindStructured(pageId);
        }

        // The table is built once. TryAdd keeps the first page for an id shared by several pages,
        // so a duplicate id resolves to the earliest produced page.
        _pageIdLookup ??= BuildLookup();
        return _pageIdLookup.TryGetValue(pageId, out var hit) ? hit : -1;
    }

    /// <summary>
    /// Every length of the leading digit run is tried, because a suffix or separator may be empty
    /// or start with digits, which makes the split ambiguous. Each candidate split is confirmed by
    /// the tail matchers.
    /// </summary>
    private int FindStructured(string id)
    {
        if (!id.StartsWith(Schema.Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        var body = id.AsSpan(Schema.Prefix.Length);
        var digits = LeadingDigits(body);
        for (var length = 1; length <= digits; length++)
        {
            if (!long.TryParse(body[..length], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                // Parsing fails here only when the digits overflow a long, and every longer prefix
                // would overflow too.
                break;
            }

            var tail = body[length..];
            if (!tail.StartsWith(Schema.Suffix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            tail = tail[Schema.Suffix.Length..];
            var unit = number - Schema.StartNumber;

            int hit;
            if (Schema.Level == NumberingLevel.Document)
            {
                if (unit < 0 || unit >= Index.Documents.Count)
                {
                    continue;
                }

                hit = MatchPageTail((int)unit, tail, id);
            }
            else
            {
                var family = FamilyOfBase(unit);
                if (family < 0)
                {
                    continue;
                }

                hit = MatchFamilyTail(family, tail, id);
            }

            if (hit >= 0)
            {
                return hit;
            }
        }

        return -1;
    }

    /// <summary>
    /// Tries the bare parent form first when parents carry no suffix, then separator plus ordinal
    /// for each possible ordinal length. Ordinal 0 is valid only with SuffixParent, since otherwise
    /// the parent has no ordinal.
    /// </summary>
    private int MatchFamilyTail(int familyIndex, ReadOnlySpan<char> tail, string id)
    {
        var family = Index.Families[familyIndex];
        var hit = -1;

        if (!Schema.SuffixParent)
        {
            hit = MatchPageTail(family.FirstDocument, tail, id);
            if (hit >= 0 || family.DocumentCount == 1)
            {
                return hit;
            }
        }

        if (!tail.StartsWith(Schema.AttachmentSeparator.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return hit;
        }

        var first = Schema.SuffixParent ? 0 : 1;
        tail = tail[Schema.AttachmentSeparator.Length..];
        var digits = LeadingDigits(tail);
        for (var length = 1; length <= digits; length++)
        {
            if (!int.TryParse(tail[..length], NumberStyles.None, CultureInfo.InvariantCulture, out var ordinal))
            {
                break;
            }

            if (ordinal < first || ordinal >= family.DocumentCount)
            {
                continue;
            }

            hit = MatchPageTail(family.FirstDocument + ordinal, tail[length..], id);
            if (hit >= 0)
            {
                return hit;
            }
        }

        return -1;
    }

    /// <summary>
    /// Without page suffixes, the whole id is a document name. With them, each trailing digit
    /// length is tried as the page number. For "Report.0002" with separator ".", length 4 gives cut
    /// 6 at the dot, and "Report" is looked up as the name.
    /// </summary>
    private int FindNamed(string id)
    {
        var naming = SourceNames;
        if (!Schema.IncludePageSuffix)
        {
            var document = naming.FindDocument(id);
            return document < 0 ? -1 : Index.Documents[document].FirstPage;
        }

        var separator = Schema.PageSeparator;
        var digits = TrailingDigits(id.AsSpan());
        for (var length = 1; length <= digits; length++)
        {
            var cut = id.Length - length - separator.Length;
            // Stops once no name character would remain before the separator.
            if (cut < 1)
            {
                break;
            }

            if (!id.AsSpan(cut, separator.Length).Equals(separator.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var document = naming.FindDocument(id[..cut]);
            if (document < 0)
            {
                continue;
            }

            var hit = MatchPageTail(document, id.AsSpan(cut), id);
            if (hit >= 0)
            {
                return hit;
            }
        }

        return -1;
    }

    /// <summary>
    /// Checks that the tail selects a page of the document and that the page's generated id equals
    /// the input. This rejects wrong padding, such as ABC4.3 when ids read ABC0000004.0003.
    /// </summary>
    private int MatchPageTail(int documentIndex, ReadOnlySpan<char> tail, string id)
    {
        var document = Index.Documents[documentIndex];
        int page;
        if (!Schema.IncludePageSuffix)
        {
            if (!tail.IsEmpty)
            {
                return -1;
            }

            page = document.FirstPage;
        }
        else
        {
            if (!tail.StartsWith(Schema.PageSeparator.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            if (!long.TryParse(tail[Schema.PageSeparator.Length..], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var number))
            {
                return -1;
            }

            // Page numbers start at PageStartNumber, so subtracting it gives the zero-based
            // ordinal within the document.
            var ordinal = number - Schema.PageStartNumber;
            if (ordinal < 0 || ordinal >= document.PageCount)
            {
                return -1;
            }

            page = document.PageAt((int)ordinal);
        }

        return string.Equals(GetPageId(page), id, StringComparison.OrdinalIgnoreCase) ? page : -1;
    }

    private static int LeadingDigits(ReadOnlySpan<char> text)
    {
        var length = 0;
        while (length < text.Length && char.IsAsciiDigit(text[length]))
        {
            length++;
        }

        return length;
    }

    private static int TrailingDigits(ReadOnlySpan<char> text)
    {
        var length = 0;
        while (length < text.Length && char.IsAsciiDigit(text[text.Length - 1 - length]))
        {
            length++;
        }

        return length;
    }

    /// <summary>
    /// Under FirstPageBates a family is numbered by its first page's production ordinal; otherwise
    /// it is numbered by its position in the family list.
    /// </summary>
    private long FamilyBaseNumber(int familyIndex)
    {
        return Schema.StartNumber + (Schema.FamilyBase == FamilyBase.FirstPageBates
            ? Index.Families[familyIndex].FirstProductionOrdinal
            : familyIndex);
    }

    /// <summary>
    /// Reverses FamilyBaseNumber: under FirstPageBates the unit must be exactly a family's first
    /// ordinal, which is checked by finding the family at or before that page.
    /// </summary>
    private int FamilyOfBase(long unit)
    {
        if (Schema.FamilyBase != FamilyBase.FirstPageBates)
        {
            return unit < 0 || unit >= Index.Families.Count ? -1 : (int)unit;
        }

        if (unit < 0 || unit >= Index.IncludedPageCount)
        {
            return -1;
        }

        var family = Index.FindFamilyAtOrBefore(Index.PageAtProductionOrdinal((int)unit));
        return family >= 0 && Index.Families[family].FirstProductionOrdinal == unit ? family : -1;
    }

    private SourceNaming SourceNames
    {
        get { return LazyInitializer.EnsureInitialized(ref _sourceNaming, () => SourceNaming.Build(Schema, Index, Naming)); }
    }

    private static int Digits(long number)
    {
        return number.ToString(CultureInfo.InvariantCulture).Length;
    }

    private Dictionary<string, int> BuildLookup()
    {
        var lookup = new Dictionary<string, int>(Index.IncludedPageCount, StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < Index.IncludedPageCount; i++)
        {
            var page = Index.PageAtProductionOrdinal(i);
            lookup.TryAdd(GetPageId(page), page);
        }

        return lookup;
    }

    private string FormatBase(long number)
    {
        return Schema.Prefix + Pad(number, Schema.Padding) + Schema.Suffix;
    }

    private static string Pad(long number, int digits)
    {
        // PadLeft only widens, so a number longer than the padding stays whole, and a padding of
        // zero or less leaves it unpadded.
        return number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(0, digits), '0');
    }
}
