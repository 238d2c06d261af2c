/*
 * Embeds a list of existing PDF files, byte for byte, into one new PDF whose catalog marks it as a
 * portfolio, behind a single generated cover page. Write checks every file, sorts them by the byte
 * form of their names, and rejects duplicates. It then hands them to a Writer, which streams every
 * object to a temporary file in ascending object-number order and records each object's offset for
 * the closing cross-reference table. Object numbers are fixed in advance: the six skeleton
 * objects, two per file, then the name-tree nodes numbered by BuildTree. BeginObject refuses any
 * object written out of that order, and the temporary file replaces the destination only after the
 * whole document has been written.
 */
using System.Globalization;
using System.Text;
using SelsaRel.Core.Export;

namespace SelsaRel.Pdf;

/// <summary>
/// Writes a PDF 1.7 package that contains other PDF files (the "portfolio" kind). Each PDF is
/// embedded unmodified as an EmbeddedFile stream and listed in the catalog's EmbeddedFiles name tree
/// under its file name. Adobe Acrobat and Reader open this as a portfolio, because the catalog's
/// collection dictionary asks for that layout. Other readers list the embedded PDFs as attachments.
///
/// The layout: catalog -> page tree -> one cover page. The cover states how many documents the package
/// holds and shows a title above that when one was given. It uses built-in Helvetica with WinAnsiEncoding,
/// so no font is embedded. Then comes a balanced name tree with fanout <see cref="LeafSize"/>. It is keyed
/// on each file's name as a PDF text string (PDFDocEncoding where the name fits, UTF-16BE otherwise), and
/// the keys are sorted byte-wise. Every node except the root carries /Limits. Each file specification
/// carries /F, /UF and /EF, plus /Desc when the file has a description. The document is written in one
/// forward pass with a classic cross-reference table.
/// </summary>
internal static class PdfPortfolioWriter
{
    /// <summary>
    /// Name-tree fanout: how many entries a leaf node holds, and how many children an interior
    /// node holds. 64 keeps the tree two levels up to 4096 files.
    /// </summary>
    internal const int LeafSize = 64;

    /// <summary>Copy buffer for embedding one PDF's bytes — a portfolio can be near the format's 9.3 GB ceiling.</summary>
    private const int CopyBufferBytes = 1024 * 1024;

    /// <summary>
    /// Fixed numbers of the document skeleton. Writer must emit them in this order, 1 to 6, because
    /// BeginObject accepts an object only when its number equals the count of offsets recorded so
    /// far.
    /// </summary>
    private const int CatalogObject = 1;
    private const int PagesObject = 2;
    private const int PageObject = 3;
    private const int ContentObject = 4;
    private const int FontObject = 5;
    private const int InfoObject = 6;

    /// <summary>Object numbers are assigned sequentially from here: 7 + 2*file is the filespec, the next number its stream.</summary>
    private const int FirstFileObject = 7;

    /// <summary>Width of the cover's text column in points (a Letter page less one-inch margins).</summary>
    internal const double CoverLineWidth = 468d;

    /// <summary>Line length, in characters, of the cover's body text.</summary>
    private const int CoverTextWidth = 80;

    private static readonly Encoding Latin1 = Encoding.Latin1;   // every character 0..255 to its own byte; all output passes through it

    /// <summary>
    /// Writes the portfolio to <paramref name="outputPath"/> — atomically, through a temporary file
    /// moved over the destination (the embedded files are large, so nothing is held in memory and
    /// the portfolio is built in one forward pass). Every file is checked up front, so a missing or
    /// duplicated name fails before the destination is touched.
    /// </summary>
    public static WrittenFile Write(string outputPath, PdfPortfolioPlan plan, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(plan.Files);
        cancellationToken.ThrowIfCancellationRequested();

        // Each Entry snapshots the file's length and last write time now. That length later
        // becomes the stream's /Length, and the copy is checked against it.
        var entries = new List<Entry>(plan.Files.Count);
        foreach (var file in plan.Files)
        {
            // A null file or an empty name is reported against the plan argument, since the files
            // sit inside it.
            ArgumentNullException.ThrowIfNull(file, nameof(plan));
            ArgumentException.ThrowIfNullOrEmpty(file.Name, nameof(plan));
            var info = new FileInfo(file.Path);
            // Every file is checked for existence before the temporary file is created, so a
            // missing one leaves no output behind.
            if (!info.Exists)
                throw new FileNotFoundException("The PDF to embed, " + file.Path + ", doesn't exist.", file.Path);
            entries.Add(new Entry(file, PdfTextString.ToBytes(file.Name), info.Length, info.LastWriteTimeUtc));
        }
        // Name-tree keys are PDF strings, so the order must be the unsigned byte-wise comparison PDF
        // uses — *not* string.CompareOrdinal, which compares .NET strings (UTF-16 code units), a
        // different order once a name is non-ASCII. SequenceCompareTo orders shorter-prefix first.
        entries.Sort((a, b) => a.Key.AsSpan().SequenceCompareTo(b.Key));
        // After the byte-wise sort, equal keys are neighbours, so comparing each key with the one
        // before finds every duplicate. With zero or one entry the loop does not run.
        for (var i = 1; i < entries.Count; i++)
            if (entries[i].Key.AsSpan().SequenceEqual(entries[i - 1].Key))
                throw new ArgumentException("Two files in the portfolio are named " + entries[i].File.Name + ".", nameof(plan));

        var destination = Path.GetFullPath(outputPath);
        // The temporary file sits in the destination's directory, so the final move stays on the
        // same volume. The GUID keeps concurrent exports apart, and CreateNew fails rather than
        // overwrite an existing file of that name.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!,
            $"~{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            long size;
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536))
            {
                new Writer(stream, cancellationToken).WriteFile(entries, plan);
                // The length is read before the using block disposes the stream, so it counts
                // every byte written, including the cross-reference table and trailer.
                size = stream.Length;
            }
            // An existing destination is replaced only here, after the whole document has been
            // written and closed.
            File.Move(temporary, destination, true);
            return new WrittenFile(size);
        }
        catch
        {
            // Any failure, including cancellation or a file that changed during the copy, deletes
            // the partial temporary file before the exception reaches the caller; the destination
            // is left as it was.
            TryDelete(temporary);
            throw;
        }
    }

    /// <summary>The one text string every portfolio's cover carries verbatim.</summary>
    internal static string CoverText(int files)
        => $"This PDF portfolio contains {files.ToString("N0", CultureInfo.InvariantCulture)} {(files == 1 ? "document" : "documents")}. Open it in Adobe Acrobat or Reader to see them as a portfolio; " +
           "other readers list them as attachments.";

    /// <summary>The content stream of the cover page: an optional title, then <see cref="CoverText"/> wrapped to about 80 columns.</summary>
    internal static string CoverContent(string? title, int files)
    {
        // 72 is one inch from the left edge, and 708 puts the first baseline 12pt below the
        // one-inch top margin of the 792pt-high page.
        var content = new StringBuilder("BT\n/F1 11 Tf\n72 708 Td\n15 TL\n");   // start at the top margin, leading 15pt
        // With no title, or an empty one, the body text starts right at the first baseline.
        if (title is { Length: > 0 })
        {
            // Title: 16pt Helvetica, wrapped to the text column's width (NOT 80 *letters* — 468pt at
            // 16pt Helvetica), one centimetre of extra space below (28pt against the 20pt leading).
            content.Append("/F1 16 Tf\n");
            // The first title line needs no move, because the text position is already at the
            // first baseline.
            var first = true;
            foreach (var line in WrapToWidth(title, CoverLineWidth, size: 16))
            {
                if (!first) content.Append("0 -20 Td\n");                      // back to the left margin, 20pt down
                content.Append(WinAnsiLiteral(line)).Append(" Tj\n");
                first = false;
            }
            content.Append("0 -28 Td\n/F1 11 Tf\n");                           // a centimetre, then back to the body size
        }
        // The body text is wrapped by character count, not by measured width, so no line is longer
        // than 80 characters.
        foreach (var line in Wrap(CoverText(files), CoverTextWidth))
            // T* moves to the start of the next line, 15pt (the leading set above) further down.
            content.Append(WinAnsiLiteral(line)).Append(" Tj\nT*\n");
        // ET closes the text object opened by BT. The result is pure ASCII, because WinAnsiLiteral
        // escapes every other character, so its Latin-1 byte count equals its length.
        return content.Append("ET").ToString();
    }

    /// <summary>Greedy word-wrap to a maximum line length, words kept intact (none is longer).</summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        // Runs of spaces collapse because empty entries are dropped, and an empty text yields no
        // lines.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word that would push the line past the width starts a new line. The first word of
            // a line is always taken, so a word longer than the width would make an overlong line
            // rather than be split.
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    /// <summary>Helvetica advance widths of the printable ASCII characters, in 1000ths of an em (the AFM widths).</summary>
    private static readonly short[] HelveticaAscii = [     // indexed by c - 32
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667,
        611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278,
        556, 556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500,
        334, 260, 334, 584,
    ];

    /// <summary>Word-wraps to a measured width: greedy fill up to <paramref name="width"/> points at <paramref name="size"/> points of Helvetica, a word longer than a line broken between characters.</summary>
    internal static List<string> WrapToWidth(string text, double width, double size)
    {
        // Example: a 468pt column at 16pt gives 468 * 1000 / 16 = 29250 units.
        var limit = width * 1000 / size;                               // the line width in 1/1000 em units
        var lines = new List<string>();
        var line = new StringBuilder();
        double lineWidth = 0, space = HelveticaWidth(' ');
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Characters outside printable ASCII are measured at a flat 722 units by
            // HelveticaWidth.
            var wordWidth = word.Sum(HelveticaWidth);
            // A word joins the current line only when the line is non-empty and one space plus the
            // word still fits. Otherwise the line is closed and the word starts afresh.
            if (line.Length > 0 && lineWidth + space + wordWidth <= limit)
            {
                line.Append(' ').Append(word);
                lineWidth += space + wordWidth;
                continue;
            }
            if (line.Length > 0) { lines.Add(line.ToString()); line.Clear(); lineWidth = 0; }
            // A word that fits within a line is copied whole by this loop; it is split only when
            // its characters run past the limit. Example: 41 characters at 722 each give 40 * 722
            // = 28880, within 29250, so the 41st would reach 29602 and starts a second line.
            foreach (var character in word)                            // a word wider than a whole line gets cut between characters
            {
                var cw = HelveticaWidth(character);
                // The line.Length test guarantees at least one character per line, so even a
                // character wider than the limit makes progress.
                if (line.Length > 0 && lineWidth + cw > limit) { lines.Add(line.ToString()); line.Clear(); lineWidth = 0; }
                line.Append(character); lineWidth += cw;
            }
        }
        // An empty or all-space text returns an empty list, and CoverContent then writes no title
        // text.
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    /// <summary>
    /// The index c - 32 maps the space to element 0 and '~' to the last of the 95 widths. Every
    /// other character, Latin-1 letters included, is estimated at 722.
    /// </summary>
    private static double HelveticaWidth(char c) => c is >= ' ' and <= '~' ? HelveticaAscii[c - 32] : 722;

    /// <summary>PDF literal string of <paramref name="text"/> for WinAnsiEncoding: ASCII and Latin-1 as they are, the characters WinAnsiEncoding adds to Latin-1 (Euro, curly quotes, dashes, …) mapped, a replacement for anything else; backslash escapes for (, ) and \, octal escapes for everything outside printable ASCII.</summary>
    internal static string WinAnsiLiteral(string text)
    {
        var builder = new StringBuilder(text.Length + 2).Append('(');
        foreach (var c in text)
        {
            // Characters below 0x80 and from 0xA0 to 0xFF already equal their WinAnsiEncoding
            // codes; the rest, including 0x80 to 0x9F, go through WinAnsiHigh. Example: 'é' (233)
            // is written as \351, and '€' becomes code 128, written as \200.
            var code = c < '\x80' || c is >= '\xA0' and <= '\xFF' ? c : WinAnsiHigh(c);
            // Parentheses and the backslash are printable, so this test must come before the octal
            // one, or they would pass through unescaped.
            if (code is '(' or ')' or '\\')
                builder.Append('\\').Append((char)code);
            else if (code is < ' ' or >= '\x7F')
                builder.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
            else
                builder.Append((char)code);
        }
        return builder.Append(')').ToString();
    }

    /// <summary>The WinAnsiEncoding code in 80..9F of a character Latin-1 does not have there, '?' for any other character.</summary>
    private static int WinAnsiHigh(char c) => c switch
    {
        '€' => 128, '‚' => 130, 'ƒ' => 131, '„' => 132, '…' => 133, '†' => 134, '‡' => 135, 'ˆ' => 136,
        '‰' => 137, 'Š' => 138, '‹' => 139, 'Œ' => 140, 'Ž' => 142, '‘' => 145, '’' => 146, '“' => 147,
        '”' => 148, '•' => 149, '–' => 150, '—' => 151, '˜' => 152, '™' => 153, 'š' => 154, '›' => 155,
        'œ' => 156, 'ž' => 158, 'Ÿ' => 159,
        _ => '?',
    };

    /// <summary>
    /// A filespec's /F string operand: the name itself where PDFDocEncoding can hold it, otherwise
    /// the name with every character outside printable ASCII replaced by '_'. The full name is
    /// always in /UF.
    /// </summary>
    private static string FileSpecString(string name)
    {
        // When PdfTextString.TryEncodePdfDoc accepts the name, it goes into /F unchanged, written
        // by the same ToToken used for /UF.
        if (PdfTextString.TryEncodePdfDoc(name, out _)) return PdfTextString.ToToken(name);
        var ascii = new StringBuilder(name.Length);
        // Each UTF-16 code unit outside printable ASCII becomes one '_', so a character outside
        // the Basic Multilingual Plane becomes two.
        foreach (var c in name) ascii.Append(c is >= ' ' and < '\x7F' ? c : '_');
        return PdfTextString.ToToken(ascii.ToString());
    }

    /// <summary>PDF date string for a time stamp, e.g. <c>(D:20260706130000Z)</c>, in UTC.</summary>
    private static string PdfDate(DateTime utc)
        => "(D:" + utc.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z)";

    private static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed, so a failed cleanup never replaces the
        // exception Write is rethrowing. File.Delete does not fail when the file is already gone.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>One embedded PDF: the file, its name's bytes — the name-tree key — and the file's length and last write time.</summary>
    private sealed record Entry(PdfPortfolioFile File, byte[] Key, long Length, DateTime ModifiedUtc);

    /// <summary>One node of the balanced name tree — a /Kids or /Names array, /Limits when it is not the root — covering entries <c>First</c> to <c>Last</c>. Numbers are assigned after the file specifications, leaves first, so the root gets the highest one.</summary>
    private sealed record TreeNode(int Number, int First, int Last, List<TreeNode>? Kids);

    /// <summary>
    /// Writer owns the output position for one document. Every object goes through BeginObject, so
    /// its offset lands at the list index equal to its number.
    /// </summary>
    private sealed class Writer
    {
        private readonly FileStream _stream;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Index i holds the byte offset of object i, and the list's count is also the next object
        /// number BeginObject will accept.
        /// </summary>
        private readonly List<long> _offsets;

        public Writer(FileStream stream, CancellationToken cancellationToken)
        {
            _stream = stream;
            _cancellationToken = cancellationToken;
            // Object 0 is the free list head.
            _offsets = [0];
        }

        public void WriteFile(List<Entry> entries, PdfPortfolioPlan plan)
        {
            // Written through Latin1, each escaped character becomes a single byte, so the comment
            // really does hold bytes above 0x7F.
            const string header = "%PDF-1.7\n%" + "\xE2\xE3\xCF\xD3" + "\n";     // a comment of bytes above 0x7F marks the file as binary
            Write(header);

            // Objects 1-6 are the document skeleton; each embedded file then
            // takes two numbers: its filespec and its EmbeddedFile stream.
            int FilespecObject(int f) => FirstFileObject + 2 * f;
            // Example: with 3 files the filespecs are 7, 9 and 11, their streams 8, 10 and 12, and
            // the name-tree numbers start at 13.
            var nextObject = FirstFileObject + 2 * entries.Count;
            // The tree is numbered before anything is written because the catalog, object 1, must
            // already name the root's number.
            var tree = BuildTree(entries.Count, ref nextObject);

            // The collection dictionary is what makes Acrobat present the package as a portfolio with
            // one pane per document; readers without the extension still show the attachment list.
            Object(CatalogObject, "<< /Type /Catalog /Pages " + Ref(PagesObject) + " /Names << /EmbeddedFiles " + Ref(tree.Number) + " >> " +
                "/PageMode /UseAttachments " +
                "/Collection << /Type /Collection /Schema << /Type /CollectionSchema " +
                "/FileName << /Type /CollectionField /Subtype /F /N (Name) /O 0 /V true >> " +
                "/Size << /Type /CollectionField /Subtype /Size /N (Size) /O 1 /V true >> >> " +
                "/View /D /Sort << /Type /CollectionSort /S /FileName /A true >> >> >>");
            Object(PagesObject, "<< /Type /Pages /Kids [" + Ref(PageObject) + "] /Count 1 >>");
            Object(PageObject,
                $"<< /Type /Page /Parent {Ref(PagesObject)} " +
                $"/MediaBox [0 0 612 792] " +
                $"/Resources << /Font << /F1 {Ref(FontObject)} >> >> /Contents {Ref(ContentObject)} >>");

            // The cover is built in full first, because its byte length is needed for /Length
            // before the stream is written.
            var contentBytes = Latin1.GetBytes(CoverContent(plan.Title, entries.Count));
            BeginObject(ContentObject);
            Write(string.Create(CultureInfo.InvariantCulture, $"<< /Length {contentBytes.Length} >>\nstream\n"));
            _stream.Write(contentBytes);
            Write("\nendstream\nendobj\n");

            Object(FontObject, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");

            // Object 6 is always written, so the numbering stays contiguous; the trailer points to
            // it only when a title exists.
            Object(InfoObject, plan.Title is { Length: > 0 } infoTitle ? "<< /Title " + PdfTextString.ToToken(infoTitle) + " >>" : "<< >>");

            // One 1 MB buffer is shared by all files, so memory use stays flat however many files
            // there are or however large they are.
            var copyBuffer = new byte[CopyBufferBytes];
            for (var f = 0; f < entries.Count; f++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var entry = entries[f];
                // A null or empty description leaves /Desc out.
                var description = entry.File.Description is { Length: > 0 } d ? " /Desc " + PdfTextString.ToToken(d) : "";
                // /F holds a name every reader can show; /UF holds the full name as a text string.
                Object(FilespecObject(f),
                    "<< /Type /Filespec /F " + FileSpecString(entry.File.Name) + " /UF " + PdfTextString.ToToken(entry.File.Name) + description + " " +
                    "/EF << /F " + Ref(FilespecObject(f) + 1) + " >> >>");
                // The stream takes the number just after its filespec, which keeps the order
                // BeginObject requires.
                WriteEmbeddedFile(FilespecObject(f) + 1, entry, copyBuffer);
                // FileEmbedded, when set, receives the 1-based count of files finished, called
                // only after that file's stream is complete.
                plan.FileEmbedded?.Invoke(f + 1);
            }
            // The tree nodes come after every file, matching the numbers BuildTree handed out past
            // the file objects.
            WriteTree(tree, entries, FilespecObject);

            // The trailer points to /Info under the same condition that gave object 6 a title.
            WriteXref(hasTitle: plan.Title is { Length: > 0 });
        }

        private static TreeNode BuildTree(int count, ref int nextObject)
        {
            // Up to 64 files fit in the root itself, which then holds /Names. With zero files the
            // root covers 0 to -1 and is written with an empty /Names array.
            if (count <= LeafSize)
                return new TreeNode(nextObject++, 0, count - 1, null);
            var leaves = new List<TreeNode>();
            // Example: 100 files, numbered from 207, give leaf 207 (entries 0-63) and leaf 208
            // (64-99), then root 209 with both as kids.
            for (var first = 0; first < count; first += LeafSize)
                leaves.Add(new TreeNode(nextObject++, first, Math.Min(first + LeafSize, count) - 1, null));
            // Another level is added only while a level has more than 64 nodes, so the root never
            // has more than 64 kids. Up to 4096 files, the root holds the leaves directly.
            while (leaves.Count > LeafSize)
            {
                var parents = new List<TreeNode>();
                for (var i = 0; i < leaves.Count; i += LeafSize)
                {
                    var children = leaves.GetRange(i, Math.Min(LeafSize, leaves.Count - i));
                    // A parent's range runs from its first child's first entry to its last child's
                    // last entry, which gives the /Limits each interior node writes.
                    parents.Add(new TreeNode(nextObject++, children[0].First, children[^1].Last, children));
                }
                leaves = parents;
            }
            // The root is numbered last, so it has the highest number of all tree nodes.
            return new TreeNode(nextObject++, 0, count - 1, leaves);
        }

        private void WriteTree(TreeNode root, List<Entry> entries, Func<int, int> filespec)
        {
            // A stack-based walk collects every node. The order of the walk does not matter,
            // because the list is sorted by number next.
            var nodes = new List<TreeNode>();
            var pending = new Stack<TreeNode>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                nodes.Add(node);
                foreach (var child in node.Kids ?? []) pending.Push(child);
            }
            nodes.Sort((a, b) => a.Number.CompareTo(b.Number));   // objects must be written in ascending number order
            foreach (var node in nodes)
            {
                var isRoot = ReferenceEquals(node, root);
                var body = new StringBuilder("<<");
                // /Limits holds the smallest and largest key under the node. Since the entries are
                // sorted, those are the keys at First and Last. Hex strings let keys carry any
                // byte value.
                if (!isRoot) body.Append(" /Limits [").Append(PdfTextString.ToHexToken(entries[node.First].Key)).Append(' ').Append(PdfTextString.ToHexToken(entries[node.Last].Key)).Append(']');
                if (node.Kids is { } kids)
                {
                    body.Append(" /Kids [");
                    foreach (var child in kids) body.Append(Ref(child.Number)).Append(' ');
                    body.Append(']');
                }
                else
                {
                    // A leaf pairs each key with its filespec's reference, in the sorted order the
                    // name tree requires.
                    body.Append(" /Names [");
                    for (var f = node.First; f <= node.Last; f++)
                        body.Append(PdfTextString.ToHexToken(entries[f].Key)).Append(' ').Append(Ref(filespec(f))).Append(' ');
                    body.Append(']');
                }
                Object(node.Number, body.Append(" >>").ToString());
            }
        }

        private void WriteEmbeddedFile(int number, Entry entry, byte[] buffer)
        {
            BeginObject(number);
            // /Length and /Size both come from the length taken before the export began, and
            // /ModDate from the last write time taken at the same moment.
            Write(string.Create(CultureInfo.InvariantCulture,
                  $"<< /Type /EmbeddedFile /Subtype /application#2Fpdf /Length {entry.Length} " +
                  $"/Params << /Size {entry.Length} /ModDate {PdfDate(entry.ModifiedUtc)} >> >>\nstream\n"));
            // The length was measured before the copy began; if the file is changed by a program
            // while the export runs, stop rather than emit a stream shorter or longer than its
            // /Length.
            long streamed = 0;
            // Buffer size 1 turns off FileStream's own buffering, so each Read fills the shared
            // buffer directly. FileShare.Read refuses other handles that ask for write access
            // while this one is open.
            using (var source = new FileStream(entry.File.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            {
                int count;
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    streamed += count;
                    // The chunk that runs past the recorded length is never written. Example: a
                    // file recorded at 1000 bytes that has grown to 1500 reads 1500 bytes in one
                    // chunk, stops here and fails below.
                    if (streamed > entry.Length) break;
                    _stream.Write(buffer, 0, count);
                }
            }
            // A file that shrank ends the loop early and fails here too. Either way the exception
            // aborts the whole export.
            if (streamed != entry.Length)
                throw new InvalidDataException(entry.File.Path + " changed while it was embedded in the portfolio.");
            Write("\nendstream\nendobj\n");
        }

        private void WriteXref(bool hasTitle)
        {
            // startxref must give the byte offset at which the xref keyword begins, which is the
            // current position before anything else is written.
            var xrefOffset = _stream.Position;
            var builder = new StringBuilder();
            builder.Append(CultureInfo.InvariantCulture, $"xref\n0 {_offsets.Count}\n");
            // Object 0 heads the free list with generation 65535; every entry is exactly 20 bytes,
            // ending in CRLF.
            builder.Append(CultureInfo.InvariantCulture, $"0000000000 65535 f\r\n");
            // Offsets are zero-padded to 10 digits, and BeginObject has already rejected any
            // offset that would need more.
            for (var i = 1; i < _offsets.Count; i++)
                builder.Append(CultureInfo.InvariantCulture, $"{_offsets[i]:D10} 00000 n\r\n");

            // A fresh random GUID fills both parts of /ID, so each export gets a different
            // identifier, even for identical input.
            var id = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            builder.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {_offsets.Count} /Root {Ref(CatalogObject)} ");
            if (hasTitle) builder.Append("/Info ").Append(Ref(InfoObject)).Append(' ');
            builder.Append(CultureInfo.InvariantCulture, $"/ID [<{id}> <{id}>] >>\n");
            builder.Append(CultureInfo.InvariantCulture, $"startxref\n{xrefOffset}\n%%EOF\n");
            Write(builder.ToString());
        }

        private void Object(int number, string body)
        {
            BeginObject(number);
            Write(body);
            Write("\nendobj\n");
        }

        private void BeginObject(int number)
        {
            var offset = _stream.Position;
            // Ten digits is the widest offset an xref entry holds, so every object is checked
            // before its offset is recorded.
            if (offset > 9_999_999_999) throw new InvalidDataException(
                "The PDF portfolio would be larger than one PDF can address (9.3 GB). Export fewer documents into it.");
            // Objects must arrive in strictly ascending order with no gaps: object n is accepted
            // only when n offsets, object 0 included, have been recorded.
            if (number != _offsets.Count) throw new InvalidOperationException($"Object {number} written out of order.");
            _offsets.Add(offset);
            Write(string.Create(CultureInfo.InvariantCulture, $"{number} 0 obj\n"));
        }

        /// <summary>
        /// Each character becomes one byte, so a string's byte count equals its length, which the
        /// /Length values rely on.
        /// </summary>
        private void Write(string text) => _stream.Write(Latin1.GetBytes(text));

        /// <summary>
        /// The generation is always 0, matching the 00000 written for every in-use xref entry.
        /// </summary>
        private static string Ref(int number) => string.Create(CultureInfo.InvariantCulture, $"{number} 0 R");
    }
}
