/*
 * Turns the unitized document list into unique, Windows-safe file names. Build works in three
 * passes. First it numbers each document within its source file, in document order. Then the local
 * ApplyName composes each document's head, tail and bare name parts. Last it issues names in
 * order, adding a separator and counter to any name that clashes, ignoring case, with one already
 * issued. Attachments either take their parent's issued name plus their ordinal or see it through
 * a template's {PARENT}, so a renamed parent makes its attachments be recomposed before they are
 * issued.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Numbering;

/// <summary>
/// Per-document source based names: each document is named after its source file,
/// optionally with a sequence number, a title or a custom template, and names that
/// clash are numbered until they are unique.
/// </summary>
internal sealed class SourceNaming
{
    /// <summary>
    /// Limit for one cleaned part, a source file name or a title, before it is joined into a name.
    /// </summary>
    public const int MaxPartLength = 120;
    /// <summary>
    /// Limit for a whole bare name; prefix, suffix and any clash counter are added after this cut.
    /// </summary>
    public const int MaxNameLength = 150;

    private SourceNaming(string[] docIds, Dictionary<string, int> documentById, int[] renamed, long lastNumber)
    {
        _docIds = docIds;
        _documentById = documentById;
        Renamed = renamed;
        LastNumber = lastNumber;
    }

    /// <summary>
    /// Issued name of each document, indexed by document.
    /// </summary>
    private readonly string[] _docIds;

    /// <summary>
    /// Issued name to document index, compared ignoring case, the same way clashes are detected.
    /// </summary>
    private readonly Dictionary<string, int> _documentById;

    /// <summary>
    /// Indexes of documents that were given a clash counter, in the order they were issued.
    /// </summary>
    public IReadOnlyList<int> Renamed { get; }

    /// <summary>
    /// Largest number carried by a composed name; single documents, titled names and templates that
    /// don't show the sequence count as 0, and parent-suffixed attachments count their ordinal.
    /// </summary>
    public long LastNumber { get; }

    public string DocId(int documentIndex) => _docIds[documentIndex];

    /// <summary>
    /// Lookup ignores case and returns -1 when no document was issued that name.
    /// </summary>
    public int FindDocument(string docId) =>
        _documentById.TryGetValue(docId, out int document) ? document : -1;

    public static SourceNaming Build(
        NumberingSchema schema, UnitizationIndex index, NamingContext? naming)
    {
        IReadOnlyList<DocumentUnit> docs = index.Documents;
        int documentCount = docs.Count;

        // Numbering per source PDF follows document order, the order the document
        // list already has, so no separate ranking table is needed.
        var sourceOf = new int[documentCount];
        // 1-based position of each document among those of its source; stays 0 for attachments
        // skipped below.
        var sequence = new int[documentCount];
        // Numbered documents per source id, so after the loop it also tells whether a source has
        // just one.
        var documentsPerSource = new Dictionary<int, int>();
        // Cleaned file name per source id, filled on first use by ApplyName.
        var fileNames = new Dictionary<int, string>();
        bool parentSuffix = schema.NameAttachments == SourceNameAttachments.ParentSuffix;
        string separator = WindowsFileNames.Sanitize(schema.NameSeparator ?? "");
        string titleSeparator = WindowsFileNames.Sanitize(schema.TitleSeparator ?? "");
        string prefix = WindowsFileNames.Sanitize(schema.Prefix ?? "");
        string suffix = WindowsFileNames.Sanitize(schema.Suffix ?? "");
        var template = schema.NameStyle == SourceNameStyle.Custom
            ? NameTemplate.Parse(schema.NameTemplate) : null;
        for (int d = 0; d < documentCount; d++)
        {
            if (parentSuffix && docs[d].IsAttachment)
                continue; // attachments are numbered within their parent
            int source = SourceIdOf(naming, docs[d].FirstPage);
            // Increments the count in place: the first document of a source gets 1, the next 2,
            // and so on.
            ref int perSource = ref CollectionsMarshal.GetValueRefOrAddDefault(
                documentsPerSource, source, out _);
            sequence[d] = ++perSource;
            sourceOf[d] = source;
        }

        // The three strings of each document: head + tail is the written name, and
        // bare is that name without prefix and suffix, the one {PARENT} hands to
        // attachments.
        var head = new string[documentCount];
        var tail = new string[documentCount];
        var bare = new string[documentCount];
        long lastNumber = 0;
        for (int d = 0; d < documentCount; d++)
        {
            // Reading the family's parts needs its first document to come earlier in the list, or
            // they are still null here.
            int family = index.Families[docs[d].FamilyIndex].FirstDocument;
            long value = family == d
                ? ApplyName(d, null, null)
                : ApplyName(d, bare[family], head[family] + tail[family]);
            lastNumber = Math.Max(lastNumber, value);
        }

        // Every composed name is reserved first, so a numbered clash name never
        // takes the name another document was composed with.
        var taken = new HashSet<string>(documentCount, StringComparer.OrdinalIgnoreCase);
        for (int document = 0; document < documentCount; document++)
            taken.Add(head[document] + tail[document]);

        var names = new string[documentCount];
        var documentById = new Dictionary<string, int>(documentCount, StringComparer.OrdinalIgnoreCase);
        var renamed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var renamedDocuments = new List<int>();
        var bareRenamed = new bool[documentCount];
        // Only these modes carry the parent's name into attachments, so only they need recomposing
        // after a parent is renamed.
        bool attaches = parentSuffix || template?.UsesParent == true;
        for (int document = 0; document < documentCount; document++)
        {
            int family = index.Families[docs[document].FamilyIndex].FirstDocument;

            // A parent numbered on a clash hands its attachments a new name, so the
            // attachment's name is recomposed onto the name the parent was issued.
            if (attaches && family != document && bareRenamed[family])
                ApplyName(document, bare[family], names[family]);

            string written = head[document] + tail[document];
            if (!documentById.TryAdd(written, document))
            {
                string renamedId = written;
                // Resumes the counter where the last clash of this same composed name stopped,
                // instead of retrying from 2.
                int count = renamed.TryGetValue(renamedId, out int previous) ? previous : 2;
                string pad;
                // Example: separator "_", two documents composed "Report" and a third composed
                // "Report_2"; the second "Report" tries "Report_2", finds it reserved, and gets
                // "Report_3", and renamed then holds 4 for "Report".
                do
                {
                    pad = separator + count.ToString(CultureInfo.InvariantCulture);
                    written = head[document] + pad + tail[document];
                    count++;
                }
                while (taken.Contains(written) || !documentById.TryAdd(written, document));

                renamed[renamedId] = count;
                // bare is null for parent-suffixed attachments, which hand no bare name on.
                if (bare[document] != null)
                    bare[document] += pad; // so attachments see the name that was issued
                bareRenamed[document] = true;
                renamedDocuments.Add(document);
            }

            names[document] = written;
        }

        return new SourceNaming(names, documentById, renamedDocuments.ToArray(), lastNumber);

        // Writes one document's name parts and returns its number.
        long ApplyName(int d, string? parentBare, string? parentId)
        {
            DocumentUnit doc = docs[d];
            if (parentSuffix && doc.IsAttachment)
            {
                // Example: parent issued "Scan_2", separator "_", ordinal 1 and padding 3 give
                // "Scan_2_001"; prefix and suffix are not added again because the parent's name
                // already has them.
                head[d] = parentId + separator + Pad(doc.OrdinalInFamily, schema.NamePadding);
                tail[d] = "";
                bare[d] = null;
                return doc.OrdinalInFamily;
            }

            if (!fileNames.TryGetValue(sourceOf[d], out string? fileName))
            {
                // The null-forgiving operator holds because SourceIdOf returns UnknownSource
                // whenever naming is null.
                fileName = CleanPart(sourceOf[d] == UnknownSource
                    ? "Document" : naming!.SourceNameOfPage(doc.FirstPage));
                if (fileName.Length == 0)
                    fileName = "Document";
                fileNames[sourceOf[d]] = fileName;
            }

            string? title = TitleOf(naming, doc.FirstPage);
            int sequenceNumber = sequence[d];
            // A source with one document gets no sequence unless the schema asks for numbering
            // single documents.
            bool single = documentsPerSource[sourceOf[d]] == 1 && !schema.NumberSingleDocuments;
            string seqNum = Pad(sequenceNumber, schema.NamePadding);
            string seq = single ? "" : separator + seqNum;

            string text;
            long number;
            switch (schema.NameStyle)
            {
                // FileTitle on a document without a title falls through to the default
                // file-plus-sequence form.
                case SourceNameStyle.FileTitle when title != null:
                    text = fileName + titleSeparator + title;
                    number = 0;
                    break;
                case SourceNameStyle.Custom:
                    text = template!.Render(fileName, seq, seqNum, title, parentBare);
                    // The number is reported only when the rendered name actually shows the
                    // sequence.
                    number = template.UsesSeqNum || (template.UsesSeq && !single) ? sequenceNumber : 0;
                    break;
                default:
                    text = fileName + seq;
                    number = single ? 0 : sequenceNumber;
                    break;
            }

            // A prefix goes in front of the bare name, so the reserved-name check is only applied
            // when the bare name starts the written name.
            string bareName = CleanName(text, checkReserved: prefix.Length == 0);
            // Empty when a template or title renders to nothing, such as a template of only
            // {TITLE} on an untitled document; the default form is used instead.
            if (bareName.Length == 0)
            {
                bareName = CleanName(fileName + seq, checkReserved: prefix.Length == 0);
                number = single ? 0 : sequenceNumber;
            }
            head[d] = prefix + bareName;
            tail[d] = suffix;
            bare[d] = bareName;
            return number;
        }
    }

    /// <summary>
    /// Source id key for pages outside the naming context; all such documents share one sequence
    /// and the file name "Document".
    /// </summary>
    private const int UnknownSource = int.MinValue;

    private static int SourceIdOf(NamingContext? naming, int page) =>
        naming is null || page >= naming.PageCount ? UnknownSource : naming.SourceIdOfPage(page);

    private static string? TitleOf(NamingContext? naming, int page)
    {
        if (naming is null || page >= naming.PageCount)
            return null;
        string? title = naming.TitleOfPage(page);
        if (title is null)
            return null;
        title = CleanPart(title);
        return title.Length == 0 ? null : title;
    }

    /// <summary>
    /// Math.Max keeps a negative padding from reaching PadLeft, which rejects it; longer numbers
    /// are not cut, so 1234 with 3 digits stays "1234".
    /// </summary>
    private static string Pad(long number, int digits) =>
        number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(0, digits), '0');

    private static string CleanPart(string text) =>
        WindowsFileNames.Cut(Normalize(text), MaxPartLength).Trim();

    private static string CleanName(string text, bool checkReserved)
    {
        // Trailing dots and spaces are removed because Windows does not keep them at the end of a
        // file name.
        string clean = WindowsFileNames.Cut(Normalize(text), MaxNameLength).Trim().TrimEnd('.', ' ');
        return checkReserved ? WindowsFileNames.AvoidReservedName(clean) : clean;
    }

    /// <summary>
    /// Collapses each run of whitespace into one space and replaces characters
    /// Windows forbids in file names with '_'.
    /// </summary>
    private static string Normalize(string? text)
    {
        // Null and empty both give "", which callers treat as a missing part.
        if (string.IsNullOrEmpty(text))
            return "";

        var builder = new StringBuilder(text.Length);
        bool pendingWhitespace = false;
        foreach (char character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                // Example: "a \t\n b" becomes "a b"; a leading run becomes one space, which the
                // later Trim removes.
                if (!pendingWhitespace)
                    builder.Append(' ');
                pendingWhitespace = true;
                continue;
            }

            pendingWhitespace = false;
            builder.Append(WindowsFileNames.InvalidChars.Contains(character) ? '_' : character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// A parsed custom name template of literal text and the {FILE}, {SEQ},
    /// {SEQNUM}, {TITLE} and {PARENT} placeholders.
    /// </summary>
    private sealed class NameTemplate
    {
        /// <summary>
        /// The Uses flags record which placeholders appear anywhere in the template, for numbering
        /// and recomposing decisions in Build.
        /// </summary>
        private NameTemplate((Part Part, string Literal)[] parts)
        {
            _parts = parts;
            foreach ((Part part, _) in parts)
            {
                UsesSeq |= part == Part.Seq;
                UsesSeqNum |= part == Part.SeqNum;
                UsesParent |= part == Part.Parent;
            }
        }

        private readonly (Part Part, string Literal)[] _parts;

        public bool UsesSeq { get; }

        public bool UsesSeqNum { get; }

        public bool UsesParent { get; }

        public static NameTemplate Parse(string? template)
        {
            var parts = new List<(Part, string)>();
            string text = template ?? "";
            int literalStart = 0;
            for (int i = 0; i < text.Length;)
            {
                int close;
                // A '{' with no later '}' is left in the literal text.
                if (text[i] != '{' || (close = text.IndexOf('}', i + 1)) < 0)
                {
                    i++;
                    continue;
                }

                // The placeholder name is matched ignoring case and surrounding spaces, so "{ file
                // }" means {FILE}.
                Part? part = text[(i + 1)..close].Trim().ToUpperInvariant() switch
                {
                    "FILE" => Part.File,
                    "SEQ" => Part.Seq,
                    "SEQNUM" => Part.SeqNum,
                    "TITLE" => Part.Title,
                    "PARENT" => Part.Parent,
                    _ => null,
                };
                if (part is null)
                {
                    // Unknown names advance one character, so "{x{FILE}" keeps "{x" as literal
                    // text and still finds {FILE}.
                    i++;
                    continue;
                }

                if (i > literalStart)
                    parts.Add((Part.Literal, text[literalStart..i]));
                parts.Add((part.Value, ""));
                // The next literal run starts right after the closing brace.
                literalStart = i = close + 1;
            }

            // A null or empty template yields no parts and renders "", which ApplyName replaces
            // with the default form.
            if (literalStart < text.Length)
                parts.Add((Part.Literal, text[literalStart..]));
            return new NameTemplate(parts.ToArray());
        }

        /// <summary>
        /// Literal text stays exactly as typed and placeholders take the given values.
        /// </summary>
        public string Render(string file, string seq, string seqNum, string? title, string? parent)
        {
            // A null title or parent appends nothing, so {PARENT} is empty for a family's first
            // document.
            var result = new StringBuilder();
            foreach ((Part part, string literal) in _parts)
                result.Append(part switch
                {
                    Part.File => file,
                    Part.Seq => seq,
                    Part.SeqNum => seqNum,
                    Part.Title => title,
                    Part.Parent => parent,
                    _ => literal,
                });
            return result.ToString();
        }

        private enum Part { Literal, File, Seq, SeqNum, Title, Parent }
    }
}
