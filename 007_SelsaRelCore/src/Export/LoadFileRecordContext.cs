/*
 * Evaluates load-file tokens for one document at a time against a frozen project snapshot. The
 * constructor builds a source-id lookup, settles the date format and puts the cursor on document
 * 0. MoveTo then re-points that cursor for each record. GetValue switches on the token:
 * multi-value tokens go through GetValues and are joined with the delimiter, and source-metadata
 * tokens go through SourceMetadataValue. The page-walking helpers read the project's page list
 * through the document's page indices. The only mutable state is the cursor, so GetValue and
 * GetValues throw until a document exists.
 */
using System.Globalization;
using System.Text;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Export;

/// <summary>Evaluation context for an Opticon .opt plus delimited-DAT load file: one current document, cursored over by
/// index so a whole export pass re-binds without allocating.</summary>
public sealed class LoadFileRecordContext
{
    /// <summary>Tokens whose value is a LIST, packed with the setting's <see cref="DatOptions.MultiValueDelimiter"/> when
    /// evaluated as a single value -- vs the single-valued tokens, which read one string off the cursor.</summary>
    internal static readonly LoadFileToken[] MultiValueTokens =
        [ LoadFileToken.AttachIds, LoadFileToken.Custodian, LoadFileToken.SourceFile, LoadFileToken.SourcePath,
          LoadFileToken.SourcePages, LoadFileToken.Notes ];

    /// <summary>The source-file metadata tokens -- each reads one <see cref="SourceMetadata"/> field.
    /// A context built without metadata evaluates them to "", so the same compiled template serves an export run that
    /// collected no metadata and one that did.</summary>
    internal static readonly LoadFileToken[] MetadataTokens =
        [ LoadFileToken.PdfTitle, LoadFileToken.PdfAuthor, LoadFileToken.PdfSubject, LoadFileToken.PdfKeywords,
          LoadFileToken.PdfCreator, LoadFileToken.PdfProducer, LoadFileToken.PdfCreated, LoadFileToken.PdfModified,
          LoadFileToken.FileCreated, LoadFileToken.FileModified, LoadFileToken.FileSize, LoadFileToken.Md5, LoadFileToken.Sha1 ];

    /// <summary>The MetadataTokens that are DATES -- the only ones a per-token ":<format>" may retarget.</summary>
    internal static readonly LoadFileToken[] DateTokens =
        [ LoadFileToken.PdfCreated, LoadFileToken.PdfModified, LoadFileToken.FileCreated, LoadFileToken.FileModified ];

    private readonly ProjectSnapshot _snapshot;
    private readonly ExportLayout _layout;
    private readonly bool _textExported;
    private readonly string _multiValueDelimiter;
    private readonly string _dateFormat;
    private readonly Dictionary<int, SourceFile> _sources;      // source id -> file (for filename runs / custodians)
    private readonly IReadOnlyDictionary<int, SourceMetadata>? _metadata;   // per SOURCE file
    /// <summary>
    /// The cursor. It stays null only when the snapshot has no documents, because the constructor
    /// moves to document 0 otherwise and MoveTo never sets null.
    /// </summary>
    private DocumentUnit? _document;

    /// <summary>
    /// With no metadata dictionary, every MetadataTokens value evaluates to "" while all other
    /// tokens still work.
    /// </summary>
    public LoadFileRecordContext(ProjectSnapshot snapshot, bool textExported)
        : this(snapshot, textExported, null) { }

    /// <param name="snapshot">the frozen, exportable state -- its <see cref="ProjectSnapshot.Numberings"/> must be
    /// filled for every index the template references. </param>
    /// <param name="textExported"><c>{TEXTPATH}</c> is populated iff typed pages will be written, through the exact
    /// <see cref="ExportLayout"/> exporters and the export runner share.</param>
    /// <param name="sourceMetadata">The collected PDF/file metadata per source -- <b>null</b> leaves the
    /// <see cref="MetadataTokens"/> empty.</param>
    public LoadFileRecordContext(ProjectSnapshot snapshot, bool textExported, IReadOnlyDictionary<int, SourceMetadata>? sourceMetadata)
        : this(snapshot ?? throw new ArgumentNullException(nameof(snapshot)), new ExportLayout(snapshot), textExported, sourceMetadata) { }

    /// <summary>
    /// Takes an already built ExportLayout, so a caller holding one can share it instead of
    /// building another from the snapshot.
    /// </summary>
    internal LoadFileRecordContext(ProjectSnapshot snapshot, ExportLayout layout, bool textExported,
        IReadOnlyDictionary<int, SourceMetadata>? sourceMetadata = null)
    {
        _snapshot = snapshot;
        _layout = layout;
        _textExported = textExported;
        _metadata = sourceMetadata;
        // The delimiter and date format are read once here, so every later evaluation through this
        // context uses these values.
        var settings = snapshot.Project.Export.LoadFile;
        _multiValueDelimiter = settings.Dat.MultiValueDelimiter;
        // The per-setting format, re-validated here so an invalid value can't reach the date formatter (reusing the UI/config fallback)
        _dateFormat = MetadataDates.IsValidFormat(settings.DateFormat) ? settings.DateFormat : new LoadFileProfile().DateFormat;
        _sources = new Dictionary<int, SourceFile>();
        // TryAdd keeps the first source with a given id; a later duplicate id is ignored instead
        // of throwing as Add would.
        foreach (var source in snapshot.Project.Sources) _sources.TryAdd(source.Id, source);
        // Positions the cursor so GetValue works right after construction; with zero documents it
        // stays null and DocumentIndex reports -1.
        if (snapshot.Index.Documents.Count > 0) MoveTo(0);
    }

    /// <summary>The current cursor position, or -1 when there is no current document.</summary>
    public int DocumentIndex => _document?.Index ?? -1;

    internal string MultiValueDelimiter => _multiValueDelimiter;
    internal string DateFormat => _dateFormat;

    /// <summary>Re-target the context at another document (no allocation; reusable across a whole pass).</summary>
    public void MoveTo(int documentIndex)
    {
        // Valid indices run from 0 to Count-1; with 3 documents, MoveTo(3) throws.
        ArgumentOutOfRangeException.ThrowIfNegative(documentIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(documentIndex, _snapshot.Index.Documents.Count);
        _document = _snapshot.Index.Documents[documentIndex];
    }

    /// <summary>A standalone document record / .opt line (or a DAT field, as its single value): one value per token,
    /// document-first semantics (FAMILY_PAGE_COUNT = the containing family). Multi-value tokens come out
    /// <see cref="MultiValueDelimiter"/>-packed.</summary>
    /// <remarks><paramref name="format"/> re-renders a DATE token (<see cref="DateTokens"/>)
    /// per the template's optional ":<i>date format</i>" -- null falls back to this setting's profile format, and it's
    /// ignored for every non-date token.</remarks>
    internal string GetValue(LoadFileToken token, int schemaIndex, string? format = null)
    {
        var current = _document ?? throw new InvalidOperationException("The project has no documents to describe.");
        // PrimarySchema (-1) selects the snapshot's primary numbering; any other index goes
        // straight into Numberings, so an index past its end throws.
        var numbering = schemaIndex == TemplateSegment.PrimarySchema ? _snapshot.Primary : _snapshot.Numberings[schemaIndex];
        // The family is looked up for every token, although only the count tokens read it.
        var family = _snapshot.Index.Families[current.FamilyIndex];
        int document = current.Index;
        // An attachment reports AttachCount 0 and only a parent reports its family's count.
        // DocNumber and FamilyNumber are 1-based, so index 4 gives "5". TextPath is "" when text
        // isn't exported. Any other token falls to SourceMetadataValue, where a per-token format
        // wins over the profile format.
        return token switch
        {
            LoadFileToken.BegDoc => numbering.GetBegDoc(document),
            LoadFileToken.EndDoc => numbering.GetEndDoc(document),
            LoadFileToken.DocId => numbering.GetDocId(document),
            LoadFileToken.BegAttach => numbering.GetBegAttach(document),
            LoadFileToken.EndAttach => numbering.GetEndAttach(document),
            LoadFileToken.ParentId => numbering.GetParentDocId(document),
            LoadFileToken.AttachIds or LoadFileToken.Custodian or LoadFileToken.SourceFile or LoadFileToken.SourcePath
                or LoadFileToken.SourcePages or LoadFileToken.Notes => string.Join(_multiValueDelimiter, GetValues(token, schemaIndex)),
            LoadFileToken.PageCount => Number(current.PageCount),
            LoadFileToken.AttachCount => Number(current.IsAttachment ? 0 : family.AttachmentCount),
            LoadFileToken.FamilyPageCount => Number(family.PageCount),
            LoadFileToken.DocType => current.IsAttachment ? "Attachment" : "Parent",
            LoadFileToken.DocNumber => Number(document + 1),
            LoadFileToken.FamilyNumber => Number(current.FamilyIndex + 1),
            LoadFileToken.PdfPath => _layout.ToLoadFilePath(_layout.GetDocumentImagePath(document)),
            LoadFileToken.TextPath => _textExported ? _layout.ToLoadFilePath(_layout.GetTextPath(document)) : "",
            LoadFileToken.Volume => _snapshot.Project.Export.VolumeName,
            LoadFileToken.Flagged => AnyFlagged(current) ? "Y" : "",
            LoadFileToken.Title => _snapshot.Project.Pages[current.FirstPage].Title?.Trim() ?? "",   // "" until titled
            _ => SourceMetadataValue(current, token, format ?? _dateFormat),                          // the source-file metadata tokens
        };
    }

    /// <summary>A multi-value token's values for the current document, in export order; source values are trimmed and
    /// de-duplicated, notes trimmed, empty ones dropped. The numbering is read only for
    /// <see cref="LoadFileToken.AttachIds"/>.</summary>
    internal IReadOnlyList<string> GetValues(LoadFileToken token, int schemaIndex)
    {
        var current = _document ?? throw new InvalidOperationException("The project has no documents to describe.");
        // Only AttachIds uses schemaIndex; the source, page and note lists are the same under
        // every numbering.
        return token switch
        {
            LoadFileToken.AttachIds =>
                (schemaIndex == TemplateSegment.PrimarySchema ? _snapshot.Primary : _snapshot.Numberings[schemaIndex])
                    .GetAttachmentDocIds(current.Index),
            LoadFileToken.Custodian => DistinctSourceValues(current, s => s.Custodian),
            LoadFileToken.SourceFile => DistinctSourceValues(current, s => s.FileName),
            LoadFileToken.SourcePath => DistinctSourceValues(current, s => s.Path),
            // contiguous same-source page runs, "<file>:<first>[-<last>]" with 1-based source page numbers (so "report.pdf:2-5"
            // or "report.pdf:14").
            LoadFileToken.SourcePages => SourcePages(current),
            LoadFileToken.Notes => Notes(current),
            _ => throw new ArgumentOutOfRangeException(nameof(token), token, "Not a multi-value token."),
        };
    }

    /// <summary>
    /// InvariantCulture keeps counts independent of the machine's culture settings.
    /// </summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>A <see cref="MetadataTokens"/> value, off the per-source collected metadata ("" when the context has none
    /// for the source). The document's values come from its FIRST page's source.</summary>
    private string SourceMetadataValue(DocumentUnit doc, LoadFileToken token, string dateFormat)
    {
        // Checked before the metadata lookup, so a token that isn't a metadata token throws even
        // when the context has no metadata.
        if (!MetadataTokens.Contains(token)) throw new ArgumentOutOfRangeException(nameof(token), token, null);
        // Only the first page's source counts, so a document whose pages span several sources
        // reports that first source's metadata alone.
        int sourceId = _snapshot.Project.Pages[doc.FirstPage].SourceId;
        // A missing dictionary and a source with no collected entry both give "".
        if (_metadata == null || !_metadata.TryGetValue(sourceId, out var metadata)) return "";
        // The PDF dates are raw Info strings reformatted by MetadataDates, while file dates come
        // from the UTC timestamps; a null hash gives "".
        return token switch
        {
            LoadFileToken.PdfTitle => InfoValue(metadata, "Title"),
            LoadFileToken.PdfAuthor => InfoValue(metadata, "Author"),
            LoadFileToken.PdfSubject => InfoValue(metadata, "Subject"),
            LoadFileToken.PdfKeywords => InfoValue(metadata, "Keywords"),
            LoadFileToken.PdfCreator => InfoValue(metadata, "Creator"),
            LoadFileToken.PdfProducer => InfoValue(metadata, "Producer"),
            LoadFileToken.PdfCreated => MetadataDates.FormatPdfDate(InfoValue(metadata, "CreationDate"), dateFormat),
            LoadFileToken.PdfModified => MetadataDates.FormatPdfDate(InfoValue(metadata, "ModDate"), dateFormat),
            LoadFileToken.FileCreated => MetadataDates.FormatFileDate(metadata.FileCreatedUtc, dateFormat),
            LoadFileToken.FileModified => MetadataDates.FormatFileDate(metadata.FileModifiedUtc, dateFormat),
            LoadFileToken.FileSize => Number(metadata.FileLength),
            LoadFileToken.Md5 => metadata.Md5 ?? "",
            LoadFileToken.Sha1 => metadata.Sha1 ?? "",
            _ => throw new ArgumentOutOfRangeException(nameof(token), token, null),
        };
    }

    /// <summary>The trimmed Info value, key matched case-insensitively (producers vary in key case); "" when absent or the
    /// Info dictionary is.</summary>
    private static string InfoValue(SourceMetadata metadata, string key)
    {
        var info = metadata.Info;
        if (info == null) return "";
        // An exact-case lookup is tried first, and only on a miss is every entry scanned with a
        // case-insensitive compare.
        if (!info.TryGetValue(key, out var value))
        {
            value = null;
            foreach (var (k, v) in info)
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) { value = v; break; }
        }
        // Trimming whitespace, then NULs, then whitespace again handles mixed padding: "abc \0"
        // becomes "abc \0", then "abc ", then "abc".
        return value?.Trim().Trim('\0').Trim() ?? "";   // some producers pad string values with NUL bytes
    }

    /// <summary>The distinct non-empty <paramref name="select"/>ed values of the document's source files, in page order
    /// (adjacent same-source pages visit the dictionary once).</summary>
    private List<string> DistinctSourceValues(DocumentUnit doc, Func<SourceFile, string> select)
    {
        var pages = _snapshot.Project.Pages;
        // Capacity 1 fits the common case of a document drawn from a single source.
        var result = new List<string>(1);
        // int.MinValue can't equal a real source id here, so the first page is never skipped.
        var lastSource = int.MinValue;
        var docPages = doc.PageIndices;
        for (int i = 0; i < docPages.Length; i++)
        {
            var sourceId = pages[docPages[i]].SourceId;
            // Only consecutive repeats are skipped here; a source that comes back later, as in
            // sources 1,1,2,1, is visited again and caught by the Contains check below.
            if (sourceId == lastSource) continue;   // adjacent same-source page
            lastSource = sourceId;
            // A source id missing from _sources, or a null selected value, yields null and is
            // dropped.
            var value = _sources.TryGetValue(sourceId, out var source) ? select(source)?.Trim() : null;
            // The duplicate test ignores case, so "Smith" and "SMITH" from two sources appear
            // once, in the spelling met first.
            if (!string.IsNullOrEmpty(value) && !result.Contains(value, StringComparer.OrdinalIgnoreCase)) result.Add(value);
        }
        return result;
    }

    /// <summary>The document's contiguous source-page runs, one "<file>:<first>[-<last>]" entry each; a run breaks on a
    /// change of source or a gap in the source page numbers.</summary>
    private List<string> SourcePages(DocumentUnit doc)
    {
        var pages = _snapshot.Project.Pages;
        var runs = new List<string>(1);
        var sb = new StringBuilder();
        // runFirst -1 means no run is open; runSource's initial 0 is never used while that holds.
        int runSource = 0, runFirst = -1, runLast = -1;
        void Flush()
        {
            // Skips the call made before the first run opens, and the final call on a document
            // with no pages, which then returns an empty list.
            if (runFirst < 0) return;
            sb.Clear();
            // A source id absent from the project prints as "?" instead of throwing.
            sb.Append(_sources.TryGetValue(runSource, out var src) ? src.FileName : "?")
              .Append(':').Append(runFirst + 1);
            // Indices are 0-based, so a run over indices 1..3 of a.pdf prints "a.pdf:2-4", and a
            // single index 13 prints "a.pdf:14".
            if (runLast > runFirst) sb.Append('-').Append(runLast + 1);
            runs.Add(sb.ToString());
        }
        var docPages = doc.PageIndices;
        for (int i = 0; i < docPages.Length; i++)
        {
            var page = pages[docPages[i]];
            // A run grows only when the page is from the same source and is the next source index.
            // With indices 1,2,3,7 you get "a.pdf:2-4" and "a.pdf:8", and a descending order such
            // as 5 then 4 opens a new run.
            if (runFirst >= 0 && page.SourceId == runSource && page.SourcePageIndex == runLast + 1) runLast = page.SourcePageIndex;
            else { Flush(); runSource = page.SourceId; runFirst = runLast = page.SourcePageIndex; }
        }
        // Closes the last open run, which no later page would flush.
        Flush();
        return runs;
    }

    /// <summary>True iff any page of the document is flagged.</summary>
    private bool AnyFlagged(DocumentUnit doc)
    {
        var pages = _snapshot.Project.Pages;
        var docPages = doc.PageIndices;
        // Stops at the first flagged page.
        for (int i = 0; i < docPages.Length; i++) if (pages[docPages[i]].Flagged) return true;
        return false;
    }

    /// <summary>The notes of the document's pages, in page order, trimmed, blanks dropped.</summary>
    private IReadOnlyList<string> Notes(DocumentUnit doc)
    {
        var pages = _snapshot.Project.Pages;
        // The list is allocated only when a note exists, so documents without notes allocate
        // nothing.
        List<string>? notes = null;
        var docPages = doc.PageIndices;
        for (int i = 0; i < docPages.Length; i++)
        {
            var note = pages[docPages[i]].Note?.Trim();
            if (string.IsNullOrEmpty(note)) continue;   // blank = no note
            (notes ??= []).Add(note);
        }
        // With no notes an empty collection is returned, which GetValue joins to "".
        return notes ?? (IReadOnlyList<string>)[];
    }
}
