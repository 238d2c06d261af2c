/*
 * Writes a publish plan's metadata into a PDF that PDFium has just saved, as an incremental update
 * appended to the same stream: the saved bytes stay as they are, and the update adds a new Info
 * dictionary, an XMP stream and an outline, a new revision of the catalog pointing at them, and a
 * cross-reference section whose trailer links back to PDFium's through /Prev. The saved file is
 * read back through the stream for its trailer, catalog, Info and page tree, which PDFium writes
 * with a classic cross-reference table.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SelsaRel.Core.Export;

namespace SelsaRel.Pdf;

/// <summary>Adds a publish plan's Info, XMP and outline to a PDF that PDFium has just saved.</summary>
internal static class PdfMetadataUpdate
{
    /// <summary>How far from the end of the file startxref is looked for.</summary>
    private const int TailBytes = 1024;

    /// <summary>The first window read for one object's dictionary.</summary>
    private const int FirstWindowBytes = 4096;

    /// <summary>The most bytes read for one object's dictionary.</summary>
    private const int ObjectWindowBytes = 1 << 20;

    private static readonly Regex Reference = new(@"(\d+)\s+(\d+)\s+R", RegexOptions.CultureInvariant);

    /// <summary>
    /// Appends <paramref name="plan"/> to the PDF that <paramref name="stream"/> holds from its
    /// start to its end, and leaves the stream at its new end. A plan that keeps everything as it
    /// is writes nothing.
    /// </summary>
    public static void Apply(Stream stream, PdfMetadataPlan plan)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.Scrub && plan.Info is null && plan.Xmp is null && plan.Outline is null)
            return;
        if (!stream.CanRead || !stream.CanSeek)
            throw new NotSupportedException("Metadata can only be added to a stream that can be read back.");

        var file = new SavedFile(stream);
        int next = file.Size;
        var objects = new List<(int Number, string Body, byte[]? Data)>();
        var catalog = file.ReadDictionary(file.Root);

        string? info = file.Info;
        if (plan.Info is not null)
        {
            var entries = plan.Scrub || info is null ? [] : file.ReadDictionary(ParseReference(info));
            foreach (var (key, value) in plan.Info)
            {
                entries.RemoveAll(e => e.Key == key);
                if (value is not null)
                    entries.Add(new(key, PdfTextString.ToToken(value)));
            }

            info = Ref(next);
            objects.Add((next++, Dictionary(entries), null));
        }
        else if (plan.Scrub)
        {
            info = null;
        }

        if (plan.Xmp is not null)
        {
            Set(catalog, "Metadata", Ref(next));
            objects.Add((next++, $"<< /Type /Metadata /Subtype /XML /Length {plan.Xmp.Length} >>", plan.Xmp));
        }
        else if (plan.Scrub)
        {
            Set(catalog, "Metadata", null);
        }

        if (plan.Outline is { Count: > 0 } outline)
        {
            Set(catalog, "Outlines", Ref(next));
            next = AddOutline(outline, file.PageNumbers(catalog), next, objects);
        }
        else if (plan.Outline is not null || plan.Scrub)
        {
            Set(catalog, "Outlines", null);
        }

        objects.Add((file.Root, Dictionary(catalog), null));

        var trailer = new List<KeyValuePair<string, string>>
        {
            new("Size", next.ToString(CultureInfo.InvariantCulture)),
            new("Root", Ref(file.Root)),
        };
        if (info is not null) trailer.Add(new("Info", info));
        trailer.Add(new("Prev", file.CrossReference.ToString(CultureInfo.InvariantCulture)));
        if (file.Id is not null) trailer.Add(new("ID", file.Id));
        Write(stream, file.End, objects, trailer);
    }

    /// <summary>
    /// Adds the outline root and one item per entry, from object <paramref name="next"/> on, and
    /// returns the next free number. Each entry's parent is the nearest earlier entry of a lower
    /// level; an entry whose page isn't in the document gets no destination.
    /// </summary>
    private static int AddOutline(IReadOnlyList<PdfOutlineItem> outline, List<int> pages, int next,
        List<(int Number, string Body, byte[]? Data)> objects)
    {
        int root = next++;
        int count = outline.Count;
        var numbers = new int[count];
        var parents = new int[count];
        var children = new List<int>[count + 1]; // the last list holds the root's children
        for (int i = 0; i <= count; i++) children[i] = [];
        var open = new Stack<int>();
        for (int i = 0; i < count; i++)
        {
            numbers[i] = next++;
            while (open.Count > 0 && outline[open.Peek()].Level >= outline[i].Level)
                open.Pop();
            parents[i] = open.Count > 0 ? open.Peek() : count;
            children[parents[i]].Add(i);
            open.Push(i);
        }

        int Number(int item) => item == count ? root : numbers[item];
        objects.Add((root, Outline(children[count], Number, "<< /Type /Outlines", count), null));
        for (int i = 0; i < count; i++)
        {
            var siblings = children[parents[i]];
            int at = siblings.IndexOf(i);
            var body = new StringBuilder("<< /Title ").Append(PdfTextString.ToToken(outline[i].Title ?? ""))
                .Append(" /Parent ").Append(Ref(Number(parents[i])));
            if (at > 0) body.Append(" /Prev ").Append(Ref(numbers[siblings[at - 1]]));
            if (at < siblings.Count - 1) body.Append(" /Next ").Append(Ref(numbers[siblings[at + 1]]));
            if (outline[i].PageIndex >= 0 && outline[i].PageIndex < pages.Count)
                body.Append(" /Dest [").Append(Ref(pages[outline[i].PageIndex])).Append(" /Fit]");
            int descendants = 0;
            for (int j = i + 1; j < count && outline[j].Level > outline[i].Level; j++) descendants++;
            objects.Add((numbers[i], Outline(children[i], Number, body.ToString(), descendants), null));
        }

        return next;
    }

    /// <summary>An outline dictionary's opening text closed with /First, /Last and an open /Count.</summary>
    private static string Outline(List<int> children, Func<int, int> number, string start, int descendants)
    {
        var body = new StringBuilder(start);
        if (children.Count > 0)
            body.Append(" /First ").Append(Ref(number(children[0]))).Append(" /Last ").Append(Ref(number(children[^1])))
                .Append(" /Count ").Append(descendants.ToString(CultureInfo.InvariantCulture));
        return body.Append(" >>").ToString();
    }

    private static void Write(Stream stream, long end, List<(int Number, string Body, byte[]? Data)> objects,
        List<KeyValuePair<string, string>> trailer)
    {
        stream.Position = end;
        var offsets = new SortedDictionary<int, long>();
        void Text(string text) => stream.Write(Encoding.Latin1.GetBytes(text));

        // A line end first, in case the saved file doesn't end with one.
        Text("\n");
        foreach (var (number, body, data) in objects)
        {
            offsets[number] = stream.Position;
            Text($"{number} 0 obj\n{body}\n");
            if (data is not null)
            {
                Text("stream\n");
                stream.Write(data);
                Text("\nendstream\n");
            }

            Text("endobj\n");
        }

        long crossReference = stream.Position;
        var table = new StringBuilder("xref\n");
        var numbers = offsets.Keys.ToList();
        for (int i = 0; i < numbers.Count;)
        {
            int run = 1;
            while (i + run < numbers.Count && numbers[i + run] == numbers[i] + run) run++;
            table.Append(CultureInfo.InvariantCulture, $"{numbers[i]} {run}\n");
            for (int j = i; j < i + run; j++)
                table.Append(CultureInfo.InvariantCulture, $"{offsets[numbers[j]]:D10} 00000 n\r\n");
            i += run;
        }

        table.Append("trailer\n").Append(Dictionary(trailer))
            .Append(CultureInfo.InvariantCulture, $"\nstartxref\n{crossReference}\n%%EOF\n");
        Text(table.ToString());
    }

    private static void Set(List<KeyValuePair<string, string>> dictionary, string key, string? value)
    {
        dictionary.RemoveAll(e => e.Key == key);
        if (value is not null)
            dictionary.Add(new(key, value));
    }

    private static string Dictionary(List<KeyValuePair<string, string>> entries)
    {
        var body = new StringBuilder("<<");
        foreach (var (key, value) in entries)
        {
            body.Append(" /");
            // A key byte outside printable ASCII, or one that would end the name, is written as #xx.
            foreach (byte b in Encoding.Latin1.GetBytes(key))
                body.Append(b is > 0x20 and < 0x7F and not (byte)'#' && !PdfTextString.IsDelimiter(b) ? (char)b : $"#{b:X2}");
            body.Append(' ').Append(value.Trim());
        }

        return body.Append(" >>").ToString();
    }

    private static string Ref(int number) => number.ToString(CultureInfo.InvariantCulture) + " 0 R";

    private static int ParseReference(string raw) => Reference.Match(raw) is { Success: true } match
        ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)
        : throw new InvalidDataException("A reference was expected in the saved PDF.");

    /// <summary>The saved file's last cross-reference table and trailer, and objects read through them.</summary>
    private sealed class SavedFile
    {
        private readonly Stream _stream;
        private readonly Dictionary<int, long> _offsets = [];

        public SavedFile(Stream stream)
        {
            _stream = stream;
            End = stream.Length;
            var tail = ReadAt(Math.Max(0, End - TailBytes), (int)Math.Min(End, TailBytes));
            int at = tail.AsSpan().LastIndexOf("startxref"u8);
            if (at < 0)
                throw new InvalidDataException("The saved PDF has no startxref.");
            CrossReference = new PdfSyntax(tail, complete: true) { Position = at + 9 }.ReadInteger();

            var syntax = new PdfSyntax(ReadAt(CrossReference, (int)(End - CrossReference)), complete: true);
            syntax.ExpectKeyword("xref");
            while (!syntax.TryReadKeyword("trailer"))
            {
                long first = syntax.ReadInteger(), count = syntax.ReadInteger();
                for (long i = 0; i < count; i++)
                {
                    long offset = syntax.ReadInteger();
                    syntax.ReadInteger();
                    if (syntax.ReadRegular() == "n")
                        _offsets[(int)(first + i)] = offset;
                }
            }

            var trailer = syntax.ReadDictionary();
            string Find(string key) => trailer.FirstOrDefault(e => e.Key == key).Value;
            Root = ParseReference(Find("Root") ?? throw new InvalidDataException("The saved PDF has no /Root."));
            Size = int.Parse(Find("Size")?.Trim() ?? throw new InvalidDataException("The saved PDF has no /Size."), CultureInfo.InvariantCulture);
            Info = Find("Info");
            Id = Find("ID");
        }

        public long End { get; }
        public long CrossReference { get; }
        public int Root { get; }
        public int Size { get; }
        public string? Info { get; }
        public string? Id { get; }

        public List<KeyValuePair<string, string>> ReadDictionary(int number)
        {
            if (!_offsets.TryGetValue(number, out long offset) || offset < 0 || offset >= End)
                throw new InvalidDataException($"Object {number} is missing from the saved PDF.");
            // The window grows fourfold while the dictionary runs past it, so the many small page
            // dictionaries of a page tree cost a few kilobytes each.
            for (int window = FirstWindowBytes; ; window *= 4)
            {
                int count = (int)Math.Min(End - offset, Math.Min(window, ObjectWindowBytes));
                var syntax = new PdfSyntax(ReadAt(offset, count), complete: count == End - offset || window >= ObjectWindowBytes);
                try
                {
                    syntax.ReadInteger();
                    syntax.ReadInteger();
                    syntax.ExpectKeyword("obj");
                    return syntax.ReadDictionary();
                }
                catch (PdfSyntax.EndOfWindowException)
                {
                }
            }
        }

        /// <summary>The page objects' numbers in page order, from the catalog's page tree.</summary>
        public List<int> PageNumbers(List<KeyValuePair<string, string>> catalog)
        {
            var pages = new List<int>();
            var visited = new HashSet<int>();
            var pending = new Stack<int>();
            pending.Push(ParseReference(catalog.FirstOrDefault(e => e.Key == "Pages").Value ?? ""));
            while (pending.Count > 0)
            {
                int number = pending.Pop();
                if (!visited.Add(number))
                    continue;
                var node = ReadDictionary(number);
                if (node.FirstOrDefault(e => e.Key == "Kids").Value is { } kids)
                {
                    // Pushed last to first, so the first kid is walked first.
                    foreach (Match kid in Reference.Matches(kids).Reverse())
                        pending.Push(int.Parse(kid.Groups[1].Value, CultureInfo.InvariantCulture));
                }
                else
                {
                    pages.Add(number);
                }
            }

            return pages;
        }

        private byte[] ReadAt(long offset, int count)
        {
            var bytes = new byte[count];
            _stream.Position = offset;
            _stream.ReadExactly(bytes);
            return bytes;
        }
    }
}
