/*
 * Opens a PDF lazily on the first page request and checks that it is still the file the caller
 * measured, by length and write time. It reads every cross-reference section from startxref back
 * through /Prev, merges them into one map of object numbers, and rejects encryption or disagreeing
 * catalogs. It then walks the page tree from the catalog one step at a time, and only as far as
 * the page asked for, recording each leaf's content stream numbers. A page read concatenates those
 * streams, inflating Flate data, into a pooled buffer that is either scanned or copied out.
 * Everything runs under one lock. A structural failure closes the reader for good, while a failure
 * inside one page's streams only makes that page unreadable.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SelsaRel.Core;

namespace SelsaRel.Pdf;

/// <summary>
/// A positional, read-only view of the file a page's content operators are read from.
/// <para />
/// The reader holds its own read-only handle, parses the file's structure under its own lock,
/// and opens a page's set of content streams only when that page is asked for.
/// </summary>
/// <remarks>
/// Reading starts at <c>startxref</c> and follows each section's <c>Prev</c> entry to the last;
/// when a populated generation disagrees among the sections, the number is treated as unreadable.
/// Walking the page tree from <c>Root</c> yields the pages in document order, and a page's
/// content streams are concatenated, since that is what the operators are found in.
/// <para />
/// Whenever any of that is surprising — no header at byte 0, a damaged table, a file that
/// PDFium rebuilt because <c>startxref</c> is wrong, encryption, a compressed stream using a
/// filter other than Flate, a nesting or looping tree, or a page count that disagrees — the
/// page reads as unreadable.
/// </remarks>
internal sealed class PdfContentReader : IDisposable
{
    /// <summary>Where a page's concatenated operator streams may end. Larger content is read as unreadable.</summary>
    internal const int MaxContentBytes = 64 << 20;

    /// <summary>
    /// Bounds how many sections the /Prev chain may hold before ReadCrossReference gives up.
    /// </summary>
    private const int MaxSections = 64;
    /// <summary>
    /// Object numbers outside 1 to 4194303 are dropped when the sections are merged, so they never
    /// reach the map.
    /// </summary>
    private const int MaxObjectNumber = 1 << 22;
    /// <summary>
    /// The most page-tree nodes that may be open at once on _walk.
    /// </summary>
    private const int MaxTreeDepth = 256;
    /// <summary>
    /// Cap on the decoded bytes of one object stream, enforced by AppendStreamData's limit.
    /// </summary>
    private const int MaxObjectStreamBytes = 64 << 20;
    /// <summary>
    /// The object-stream cache holds at most this many entries; the oldest inserted one is evicted
    /// first.
    /// </summary>
    private const int CachedObjectStreams = 4;
    /// <summary>
    /// startxref must start within roughly this many bytes of the end of the file.
    /// </summary>
    private const int StartXrefSearchBytes = 4096;
    /// <summary>
    /// Parse's window stops growing here; a structure needing more reads as too large.
    /// </summary>
    private const int MaxWindowBytes = 64 << 20;
    /// <summary>
    /// Both the size of the ReadAt cache block and the first window tried for a cross-reference
    /// section.
    /// </summary>
    private const int BlockBytes = 65536;
    /// <summary>
    /// First window tried for one object; Parse quadruples it on each retry (1024, 4096, 16384,
    /// ...).
    /// </summary>
    private const int ObjectWindowBytes = 1024;

    /// <summary>
    /// The path is only opened on the first read, not by the constructor.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// A negative value makes EnsureOpenLocked refuse the file, since no length can match it.
    /// </summary>
    private readonly long _expectedLength;

    /// <summary>
    /// Compared exactly with the file's last write time before the handle is opened.
    /// </summary>
    private readonly DateTime _expectedWriteTimeUtc;

    /// <summary>
    /// The page count the tree must agree with, both at the root's /Count and in the number of
    /// leaves found.
    /// </summary>
    private readonly int _pageCount;
    /// <summary>
    /// False makes the first open fail before any byte is read.
    /// </summary>
    private readonly bool _crossReferenceValid;
    private readonly bool _encrypted;
    /// <summary>
    /// Taken by every public member, so reads, Trim and Dispose never interleave.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Null until the first open, and null again after Fail or Dispose.
    /// </summary>
    private SafeFileHandle? _file;
    /// <summary>
    /// Measured on the open handle; every offset check is made against it.
    /// </summary>
    private long _length;
    /// <summary>
    /// The merged map from object number to entry, built once by ResolveEntries.
    /// </summary>
    private Dictionary<int, XrefEntry>? _xref;
    /// <summary>
    /// Object number of the catalog, taken from the newest trailer.
    /// </summary>
    private int _root;

    /// <summary>
    /// The list index is the page index; WalkStep appends in document order and stops once the
    /// requested page exists.
    /// </summary>
    private readonly List<int[]?> _pages = []; // a page's set of content streams: typically one; null when one isn't decodable

    /// <summary>
    /// The page-tree nodes still being walked, each with its own cursor; when it is empty, every
    /// page has been found.
    /// </summary>
    private readonly Stack<Node> _walk = new();
    /// <summary>
    /// Numbers of intermediate nodes already entered; a second entry means the tree loops.
    /// </summary>
    private readonly HashSet<int> _visited = [];
    /// <summary>
    /// The cached block serves ReadAt, with _blockStart and _blockLength giving its file range; a
    /// _blockStart of -1 marks it empty.
    /// </summary>
    private byte[]? _block;
    private long _blockStart = -1;
    private int _blockLength;
    /// <summary>
    /// Set before the open is attempted, so a failed open is never retried and its outcome stays in
    /// _failed.
    /// </summary>
    private bool _opened;
    private bool _failed;
    private bool _disposed;

    /// <summary>
    /// Parsed object streams in insertion order; GetObjectStream searches it linearly.
    /// </summary>
    private readonly List<ObjectStream> _objectStreams = [];

    /// <summary>
    /// Does no I/O; the file is checked, opened and parsed on the first TryScan or ReadContent.
    /// </summary>
    public PdfContentReader(string path, long expectedLength, DateTime expectedWriteTimeUtc, int pageCount, bool crossReferenceValid, bool encrypted = false)
    {
        // The values stored here are only compared or used once the first read opens the file.
        _path = path;
        _expectedLength = expectedLength;
        _expectedWriteTimeUtc = expectedWriteTimeUtc;
        _pageCount = pageCount;
        _crossReferenceValid = crossReferenceValid;
        _encrypted = encrypted;
    }

    /// <summary>What closed the reader for good, in words a report can carry; null when nothing did.</summary>
    internal string? Failure { get; private set; }

    /// <summary>Whether a cached block of the file or cached object streams are held.</summary>
    internal bool HoldsCaches
    {
        get
        {
            // The lock keeps this from seeing the caches half cleared by Trim or Dispose.
            lock (_gate)
            {
                return _block is not null || _objectStreams.Count > 0;
            }
        }
    }

    /// <summary>The scan of the page's <c>Contents</c> — null when its operators can't be read.</summary>
    public ContentFacts? TryScan(int pageIndex)
    {
        // The lock is held through both the read and the scan, so concurrent callers are served
        // one at a time.
        lock (_gate)
        {
            // The buffer rents from the shared pool as content grows and is returned in the
            // finally block.
            var content = new PooledBytes();
            try
            {
                // Unreadable-class errors in a page's own streams come back as false; anything
                // else, including an exception from Scan, reaches the catch below and closes the
                // reader for every later page.
                return TryReadLocked(pageIndex, ref content)
                    ? StampRiskRule.Scan(content.Span)
                    : null;
            }
            catch (Exception ex)
            {
                // Unlike the per-page catch in TryReadLocked, this closes the reader for good and
                // records the exception's type in Failure.
                Fail(ex);
                return null;
            }
            finally
            {
                // Runs after Scan has finished with the span, so the rented array isn't returned
                // while still in use.
                content.Dispose();
            }
        }
    }

    /// <summary>The page's concatenated operator streams, for a stamp to be checked against; null when they can't be read.</summary>
    internal byte[]? ReadContent(int pageIndex)
    {
        // Works the same way as TryScan but hands back the bytes themselves.
        lock (_gate)
        {
            var content = new PooledBytes();
            try
            {
                // Copied out because the pooled array goes back to the pool in the finally block.
                return TryReadLocked(pageIndex, ref content)
                    ? content.Span.ToArray()
                    : null;
            }
            catch (Exception ex)
            {
                // Any exception that escapes the read closes the reader for all pages, not just
                // this one.
                Fail(ex);
                return null;
            }
            finally
            {
                content.Dispose();
            }
        }
    }

    /// <summary>
    /// Gives back what's cached of the file's contents; the file stays open, and a later read
    /// fetches what it needs again.
    /// </summary>
    public void Trim()
    {
        // Keeps the handle, the object map and the pages found so far; only byte caches go, so a
        // later read costs I/O but no parsing of the structure.
        lock (_gate)
        {
            // The next object-stream lookup reads and inflates the stream again.
            _objectStreams.Clear();
            // With the block gone, ReadAt's first read goes back to the file.
            _block = null;
            _blockStart = -1;
            _blockLength = 0;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Checked first by TryReadLocked, so every read after this returns null without
            // setting Failure; calling Dispose twice does no harm.
            _disposed = true;
            _file?.Dispose();
            _file = null;
            _objectStreams.Clear();
            _block = null;
            _xref = null;
            _pages.Clear();
            _walk.Clear();
            _visited.Clear();
        }
    }

    private bool TryReadLocked(int pageIndex, ref PooledBytes content)
    {
        // The uint casts turn a negative index into a huge one, so one comparison rejects both
        // ends; opening comes before walking because the walk reads objects through _xref.
        if (_disposed || (uint)pageIndex >= (uint)_pageCount || !EnsureOpenLocked() || !WalkToLocked(pageIndex))
            return false;

        try
        {
            // A null entry is a page whose /Contents couldn't be followed; it reads as unreadable
            // without closing the reader.
            int[]? streams = _pages[pageIndex];
            if (streams is null)
                return false;

            foreach (var number in streams)
            {
                // Each stream is appended in /Contents order, and all of them share the
                // MaxContentBytes limit through the running output length.
                AppendStream(number, ref content);
                content.Append((byte)' '); // a stream doesn't have to end between operators
            }

            return true;
        }
        catch (Exception ex) when (IsUnreadable(ex))
        {
            // PDFium may still, by way of recovery it has and this one doesn't.
            return false;
        }
    }

    /// <summary>
    /// The whole structural parse happens here once; later calls just return its recorded outcome.
    /// </summary>
    private bool EnsureOpenLocked()
    {
        // A failure recorded by Fail after a successful open also shows up here through _failed.
        if (_opened)
            return !_failed;

        // Set first, so an exception that escapes the filter below still counts as an attempt and
        // is never retried.
        _opened = true;
        try
        {
            // Checked before touching the file, because a rebuilt table means startxref and the
            // offsets can't be relied on.
            if (!_crossReferenceValid)
                throw new NotSupportedException("PDFium rebuilt the cross-reference table");

            if (_encrypted)
                // No password to try.
                throw new NotSupportedException("the file is encrypted");

            // A missing file, a different length or a different write time all read as a changed
            // file.
            var info = new FileInfo(_path);
            if (_expectedLength < 0 || !info.Exists || info.Length != _expectedLength || info.LastWriteTimeUtc != _expectedWriteTimeUtc)
                // A file that isn't the one PDFium read isn't one to be scored from.
                throw new NotSupportedException("the file changed since it was opened");

            // Sharing read, write and delete lets other processes keep working with the file; the
            // length check below catches a swap in between.
            _file = File.OpenHandle(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess);
            _length = RandomAccess.GetLength(_file);
            // Measured again on the handle, in case the file was replaced in between.
            if (_length != _expectedLength)
                throw new NotSupportedException("the file changed since it was opened");

            // The cross-reference must come first: StartPageTree reads the catalog through _xref.
            ReadCrossReference();
            StartPageTree();
            return true;
        }
        catch (Exception ex) when (IsUnreadable(ex))
        {
            // Fail records the message, sets _failed and closes the handle.
            Fail(ex);

            return false;
        }
    }

    private void Fail(Exception ex)
    {
        // Unreadable-class errors keep only their message; any other kind is prefixed with its
        // type name, so a report can tell the two apart.
        Failure = IsUnreadable(ex) ? ex.Message : ex.GetType().Name + ": " + ex.Message;
        _failed = true;
        // Closing the handle here means a failed reader holds no file open, even before Dispose.
        _file?.Dispose();
        _file = null;
    }

    private bool WalkToLocked(int pageIndex)
    {
        try
        {
            // Each step either enters a node, records one page, or leaves an exhausted node, so
            // pages come in document order and the walk stops as soon as the requested index
            // exists.
            while (_pages.Count <= pageIndex && _walk.Count > 0)
                WalkStep();

            // The stack emptied before reaching the page, so the tree has fewer leaves than the
            // caller's count.
            if (_pages.Count <= pageIndex)
                // pageCount comes from PDFium; a tree with fewer leaves than it counts isn't one to be reading pages from.
                throw new NotSupportedException($"the page tree has {_pages.Count} pages where PDFium counts {_pageCount}");

            return true;
        }
        catch (Exception ex) when (IsUnreadable(ex))
        {
            // A failure in the tree itself closes the reader, unlike one inside a single page's
            // streams.
            Fail(ex);
            return false;
        }
    }

    /// <summary>
    /// Anything outside this set, such as a NullReferenceException, isn't caught by the filtered
    /// handlers and reaches the catch-all in TryScan or ReadContent instead.
    /// </summary>
    private static bool IsUnreadable(Exception ex) => ex is
        IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException or ObjectDisposedException
        or ArgumentException or FormatException or OverflowException or KeyNotFoundException or InvalidOperationException
        or IndexOutOfRangeException; // index arithmetic over bytes this reader read itself: a wild object must read as one it can't read, not crash the scan

    // The structure

    private void ReadCrossReference()
    {
        // A file under 16 bytes, or one without "%PDF-" at byte 0, is rejected before any search
        // for startxref.
        Span<byte> header = stackalloc byte[5];
        if (_length < 16 || RandomAccess.Read(_file!, header, 0) != 5 || !header.SequenceEqual("%PDF-"u8))
            throw new NotSupportedException("the header isn't at byte 0");

        // Collected newest first: the section startxref names comes first, then each /Prev in
        // turn.
        var sections = new List<Section>();
        // Offsets already read; one coming back means the /Prev chain loops.
        var seen = new HashSet<long>();

        // FindStartXref either returns an offset or throws, so sections always has at least one
        // entry below.
        long? at = FindStartXref();
        while (at is { } offset)
        {
            // Sections are few, and one reappearing is not what a well-formed file looks like.
            if (!seen.Add(offset) || sections.Count >= MaxSections)
                throw new NotSupportedException("the cross-reference sections loop or are too many");

            // A section is either a classic table with its trailer or a cross-reference stream,
            // whose dictionary serves as the trailer.
            var section = ReadSection(offset);
            sections.Add(section);

            string? prev = Find(section.Trailer, "Prev");
            // ParseOffset requires the /Prev offset to lie strictly inside the file.
            at = prev is null ? null : ParseOffset(prev);
        }

        // The newest trailer is the one PDFium reads.
        string root = Find(sections[0].Trailer, "Root") ?? throw new InvalidDataException("the trailer has no /Root");
        // Only the object number of /Root is kept; ParseReference throws unless it is written as
        // "N G R".
        _root = ParseReference(root);

        // Every dictionary is searched: an encrypted file must not slip in as one without a
        // visible /Encrypt, and Find rejects a repeat of a key rather than picking one.
        foreach (var section in sections)
            foreach (var dictionary in section.StreamDictionary is { } stream ? (List<KeyValuePair<string, string>>[])[section.Trailer, stream] : [section.Trailer])
            {
                // Checked on every trailer and every hybrid stream dictionary, not just the
                // newest.
                if (Find(dictionary, "Encrypt") is not null)
                    throw new NotSupportedException("the file is encrypted");

                // The newest catalog is the one PDFium reads, so naming a different one is what a well-formed trailer doesn't do.
                if (Find(dictionary, "Root") is { } dictionaryRoot && !SameReference(dictionaryRoot, root))
                    throw new NotSupportedException("the trailers name different catalogs");
            }

        // Built last, after every trailer has passed the checks above.
        _xref = ResolveEntries(sections);
    }

    /// <summary>
    /// Merges the sections into one map. Entries are applied oldest first, so a newer entry with
    /// the same generation replaces an older one; an entry that is marked unreadable stays that
    /// way.
    /// </summary>
    private static Dictionary<int, XrefEntry> ResolveEntries(List<Section> sections)
    {
        var entries = new Dictionary<int, XrefEntry>();

        void Apply(int number, XrefEntry entry)
        {
            // Object 0 and numbers at or above MaxObjectNumber are never added to the map.
            if (number <= 0 || number >= MaxObjectNumber)
                return;

            // Example: an older section lists object 7 with generation 0 and a newer one with
            // generation 1, so 7 becomes unreadable, and any later entry for 7 leaves it so.
            if (entries.TryGetValue(number, out var previous) && (previous.Type is EntryType.Unreadable || previous.Generation != entry.Generation))
                // Sections that disagree on a number's generation can't be decided
                // between from this file's bytes: not an object.
                entries[number] = Unreadable;
            else
                entries[number] = entry;
        }

        for (int i = sections.Count - 1; i >= 0; --i) // oldest to newest, so a later entry wins
        {
            // Within a section, the hybrid stream applies before the table. The oldest section's
            // stream has no older section to stand in for, so whatever it names is left unreadable.
            if (sections[i].StreamEntries is { } overStream)
                foreach (var (number, entry) in overStream)
                    if (i == sections.Count - 1)
                    {
                        // Only the range check of Apply is kept here; the number is marked
                        // unreadable whatever the stream's entry says.
                        if (number is > 0 and < MaxObjectNumber)
                            entries[number] = Unreadable;
                    }
                    else
                        Apply(number, entry);

            // The table's "n" entries are applied after the section's stream entries, so when the
            // generations match, the table entry replaces the stream entry.
            foreach (var (number, entry) in sections[i].Entries)
                Apply(number, entry);
        }

        return entries;
    }

    private long FindStartXref()
    {
        // %%EOF may trail the marker and the file may be followed by other data;
        // neither can be assumed. The search goes back from the end until an
        // occurrence on a token boundary is found within the last bytes of the file.
        ReadOnlySpan<byte> key = "startxref"u8;
        // With the 9-byte key this is 4106 bytes, or the whole file if it is shorter.
        int read = (int)Math.Min(_length, StartXrefSearchBytes + key.Length + 1);
        var window = new byte[read];
        long position = _length - read;
        // The window is read straight from the handle at the end of the file, not through ReadAt's
        // block.
        if (RandomAccess.Read(_file!, window, position) != read)
            throw new InvalidDataException("the file ended early");

        // Each pass searches only the bytes before the last match, so the loop moves backwards
        // through the occurrences until it finds one on a token boundary.
        int searched = read;
        int index;
        long absolute;
        do
        {
            // The two range checks below keep index-1 in the window whenever it is read.
            index = window.AsSpan(0, searched).LastIndexOf(key);
            absolute = position + index;
            // Example: for a 100000-byte file the window starts at 95894, and a match must lie
            // after byte 95895 to be accepted.
            if (index < 0 || absolute <= _length - StartXrefSearchBytes - key.Length) // outside the searched window
                throw new InvalidDataException("no startxref");
            searched = index;
        } while (absolute > 0 && !IsWhitespaceOrDelimiter(window[index - 1]));

        // A marker too near the end leaves no room for an offset and %%EOF.
        if (absolute + key.Length + 8 > _length)
            throw new NotSupportedException("a startxref too near the end of the file");

        // Rejects a keyword that runs into a regular character, such as "startxrefX".
        if (!IsWhitespaceOrDelimiter(window[index + key.Length]))
            throw new NotSupportedException("a startxref run into a regular character");

        // Marked as complete because the window is a fixed slice here; this parse never grows it
        // through Parse.
        var syntax = new PdfSyntax(window, complete: true) { Position = index + key.Length };
        long offset = syntax.ReadInteger();
        // Offset 0 is rejected as well: the header occupies byte 0.
        if (offset <= 0 || offset >= _length)
            throw new InvalidDataException("startxref points outside the file");

        return offset;
    }

    // PDFium's classification of a character.
    private static bool IsWhitespaceOrDelimiter(byte b) => PdfSyntax.IsWhitespace(b) || PdfTextString.IsDelimiter(b);

    /// <summary>
    /// Starts with a 64 KiB window and grows it through Parse when a long table runs past the end.
    /// </summary>
    private Section ReadSection(long offset) => Parse(offset, windowBytes: BlockBytes, (syntax, data) =>
    {
        // A classic table; anything else at the offset must be a cross-reference stream object.
        if (syntax.TryReadKeyword("xref"))
        {
            var entries = new List<(int Number, XrefEntry Entry)>();
            // A table is a run of subsections, each headed by "first count", and it ends at the
            // trailer keyword.
            while (!syntax.TryReadKeyword("trailer"))
            {
                long first = syntax.ReadInteger();
                long count = syntax.ReadInteger();
                // The sum check keeps every (int)(first + i) cast below in range.
                if (first < 0 || count < 0 || first + count > int.MaxValue)
                    throw new InvalidDataException("a damaged cross-reference table");

                for (long i = 0; i < count; ++i)
                {
                    // Twenty bytes each.
                    long entryOffset = syntax.ReadInteger();
                    long generation = syntax.ReadInteger();
                    string kind = syntax.ReadRegular();
                    // Both kinds are checked, but only "n" entries are recorded, so a free entry
                    // adds nothing to the map.
                    if (kind is not ("n" or "f") || generation is < 0 or > ushort.MaxValue)
                        throw new InvalidDataException("a damaged cross-reference table");

                    if (kind == "n")
                        entries.Add(((int)(first + i), new(EntryType.InFile, entryOffset, 0, (int)generation)));
                }
            }

            // The trailer dictionary follows the keyword; its keys and raw values are kept for
            // Find.
            var trailer = syntax.ReadDictionary();
            List<KeyValuePair<string, string>>? streamDictionary = null;
            List<(int, XrefEntry)>? streamEntries = null;

            // A hybrid section: the trailer's /XRefStm stream names the objects kept in
            // object streams, and the ones it names are read in the table's place.
            if (Find(trailer, "XRefStm") is { } xrefStm)
                streamEntries = ReadXrefStream(ParseOffset(xrefStm), out streamDictionary); // FlateDecode with any predictor

            return new Section(entries, streamEntries, trailer, streamDictionary);
        }

        // Requires an "N G obj" header at the offset, or the offset names no section at all.
        if (!syntax.AtObjectHeader())
            throw new InvalidDataException("no cross-reference section where startxref or /Prev points");

        // For a pure stream section, the stream's entries are the section's entries and its
        // dictionary is the trailer.
        return new Section(ReadXrefStream(offset, out var dictionary), null, dictionary, null);
    });

    private List<(int Number, XrefEntry Entry)> ReadXrefStream(long offset, out List<KeyValuePair<string, string>> dictionary)
    {
        // No expected number is passed, so whatever object number sits in the header is accepted.
        StreamHeader header = ReadStreamHeader(offset, expectedNumber: null);
        dictionary = header.Dictionary;
        // A stream at the offset that isn't /Type /XRef is rejected rather than read as entries.
        if (Find(dictionary, "Type") is not { } type || Name(type) is not "XRef")
            throw new InvalidDataException("not a cross-reference stream");

        var data = new PooledBytes();
        try
        {
            // Cross-reference streams may use a PNG predictor, unlike page content.
            AppendStreamData(header, ref data, allowPredictor: true);

            long[] widths = Integers(Find(dictionary, "W") ?? throw new InvalidDataException("no /W"));
            // The offset field may take up to 8 bytes; the type and the third field up to 4 each.
            if (widths.Length != 3 || widths[0] is < 0 or > 4 || widths[1] is < 0 or > 8 || widths[2] is < 0 or > 4)
                throw new NotSupportedException("unusual cross-reference stream widths");

            int first = (int)widths[0], second = (int)widths[1], third = (int)widths[2];
            // Each entry is one row of stride bytes: type, then field 2, then field 3.
            int stride = first + second + third;
            long size = ParseInteger(Find(dictionary, "Size") ?? throw new InvalidDataException("no /Size"));
            string? indexText = Find(dictionary, "Index");
            // Without /Index, one subsection covers objects 0 through Size-1.
            long[] index = indexText is null ? [0, size] : Integers(indexText);
            // An odd count of /Index numbers leaves a start without a count; a zero stride would
            // never move through the data.
            if (index.Length % 2 != 0 || stride == 0 || size < 0)
                throw new InvalidDataException("a damaged cross-reference stream");

            var decoded = new List<(int Number, XrefEntry Entry)>();
            var span = data.Span;
            int at = 0;
            // Each /Index pair is a start number and a count, in the order their rows appear in
            // the data.
            for (int p = 0; p < index.Length; p += 2)
            {
                long next = index[p], count = index[p + 1];
                if (next < 0 || count < 0 || next + count > int.MaxValue)
                    throw new InvalidDataException("a damaged cross-reference stream");

                for (long i = 0; i < count; ++i)
                {
                    // Data that runs out before the last promised row is rejected rather than
                    // padded.
                    if (at + stride > span.Length)
                        throw new InvalidDataException("a short cross-reference stream");

                    // A /W width of 0 defaults the first field to type 1.
                    long type0 = first == 0 ? 1 : BigEndian(span.Slice(at, first));
                    long f2 = BigEndian(span.Slice(at + first, second));
                    long f3 = BigEndian(span.Slice(at + first + second, third));
                    // Advanced once per entry, so the subsections read consecutive rows of the
                    // same data.
                    at += stride;

                    long number = next + i;

                    // A number past /Size names no object.
                    decoded.Add(((int)number, number >= size ? Unreadable : type0 switch
                    {
                        0 => f3 <= 65535 ? new(EntryType.Free, 0, 0, (int)f3) : Unreadable,
                        1 => f3 <= 65535 ? new(EntryType.InFile, f2, 0, (int)f3) : Unreadable,
                        2 => f3 <= int.MaxValue ? new(EntryType.Compressed, f2, (int)f3, 0) : Unreadable,
                        _ => Unreadable,
                    }));
                }
            }

            return decoded;
        }
        finally
        {
            data.Dispose();
        }

        // Bytes are read most significant first; a width of 0 yields 0.
        static long BigEndian(ReadOnlySpan<byte> bytes)
        {
            long value = 0;
            foreach (byte b in bytes)
                value = (value << 8) | b;
            return value;
        }
    }

    private void StartPageTree()
    {
        // The catalog must exist and be a dictionary, or Dictionary throws.
        var catalog = Dictionary(ReadObjectValue(_root));
        // /Pages may be a reference or a dictionary written in place.
        byte[] pagesValue = Latin1.GetBytes(Find(catalog, "Pages") ?? throw new InvalidDataException("no /Pages"));
        // 0 stands for a root written directly in the catalog; TryReference never yields 0 for a
        // reference.
        int pagesNumber = TryReference(pagesValue, out int number) ? number : 0;

        var root = Dictionary(pagesNumber is 0 ? pagesValue : ReadObjectValue(pagesNumber));
        // /Kids may itself be a reference to an array; Resolve follows one level.
        if (Find(root, "Kids") is not { } kidsValue || !TryArray(Resolve(kidsValue), out var kids))
            throw new NotSupportedException("the page tree's root has no /Kids array");

        // Checked before any page is walked, so a mismatch closes the reader before the first page
        // is read.
        if (Find(root, "Count") is not { } countValue || ResolveInteger(countValue) != _pageCount)
            // The caller's count is what PDFium reported for the same document,
            // so disagreement is what a stale table hides.
            throw new NotSupportedException($"the page tree's /Count isn't PDFium's page count ({_pageCount})");

        // A root written in place adds 0 here; WalkStep skips the visited check for direct nodes,
        // so that 0 is never looked up.
        _visited.Add(pagesNumber);
        // Only the root is pushed; pages are found later, as far as WalkToLocked needs them.
        _walk.Push(new(kids, pagesNumber));
    }

    private void WalkStep()
    {
        // The node on top of the stack is the one being walked; its Next cursor picks the kid to
        // handle.
        Node node = _walk.Peek();
        if (node.Next >= node.Kids.Count)
        {
            _walk.Pop();
            return;
        }

        // The cursor moves before the kid is examined, so a kid that returns early is still never
        // seen twice.
        byte[] kid = node.Kids[node.Next++];
        int number = TryReference(kid, out int n) ? n : 0;
        // A node's own row pointing back at itself is what a well-formed tree doesn't do, and would
        // be the walk's own undoing; anything fancier is caught where the visited set sees a node twice.
        if (number != 0 && number == node.Number)
            return;

        // A kid written in place is used as it stands; a reference to a free or missing object
        // comes back null.
        byte[]? value = number is 0 ? kid : TryReadObjectValue(number);
        if (value is null || !IsDictionary(value))
        {
            // Counting it keeps the indexes of the later pages aligned with the caller's
            // numbering.
            AddPage(null); // an unreadable page PDFium also counts: no streams to be found in it
            return;
        }

        (string? kids, byte[]? contents) = KidsAndContents(value);
        // Any dictionary with /Kids is treated as an intermediate node.
        if (kids is not null)
        {
            if (!TryArray(Resolve(kids), out var childKids))
                throw new NotSupportedException("a page tree node whose /Kids isn't an array");
            // Nodes written in place have no number, so only referenced nodes are checked for a
            // loop.
            if (number != 0 && !_visited.Add(number))
                throw new NotSupportedException("the page tree loops");
            if (_walk.Count >= MaxTreeDepth)
                // The walk is iterative, so this bounds memory rather than the stack.
                throw new NotSupportedException("the page tree nests too deeply");
            // Pushing the child makes the walk go depth first, which keeps the pages in document
            // order.
            _walk.Push(new(childKids, number));
            return;
        }

        // A dictionary without /Kids is a leaf, recorded with its content stream numbers or null.
        AddPage(ContentStreams(contents));
    }

    private static (string? Kids, byte[]? Contents) KidsAndContents(byte[] dictionary)
    {
        if (!IsDictionary(dictionary))
            throw new InvalidDataException("a dictionary expected");

        // Position 2 is just past the opening "<<".
        PdfSyntax syntax = new(dictionary, complete: true) { Position = 2 }; // the keys are the only tokens to find

        string? kids = null;
        byte[]? contents = null;

        while (true)
        {
            syntax.SkipWhitespace();
            int at = syntax.Position;
            // Returns only at the dictionary's closing "<<"'s partner ">>", so keys that come
            // after one another are all examined before the result is known.
            if (at + 1 < dictionary.Length && dictionary[at] == '>' && dictionary[at + 1] == '>')
                return (kids, contents);

            // Running off the end without ">>" also throws here.
            if (at >= dictionary.Length || dictionary[at] != '/')
                throw new InvalidDataException("a name expected as a dictionary key");

            var (keyStart, keyEnd) = syntax.SkipValue();          // the name, re-read with escapes below
            var (valueStart, valueEnd) = syntax.SkipValue();      // this skip validates the value's shape

            // A name that differs from "Kids" or "Contents" only in decoded escapes is the same key to PDFium.
            var rawName = dictionary.AsSpan(keyStart + 1, keyEnd - keyStart - 1);
            // Keys written with # escapes are decoded before they are compared; all other keys are
            // compared byte for byte, so only the two keys of interest become strings.
            string? key = rawName.IndexOf((byte)'#') >= 0 ? PdfTextString.DecodeName(rawName) : rawName.SequenceEqual("Kids"u8) ? "Kids" : rawName.SequenceEqual("Contents"u8) ? "Contents" : null;

            if (key is "Kids")
            {
                // A repeat is rejected rather than choosing between the two values.
                if (kids is not null)
                    throw new InvalidDataException("a repeated /Kids");
                // Kept as Latin-1 text, which maps each byte to one char, so that Resolve can turn
                // it back into the same bytes.
                kids = Latin1.GetString(dictionary, valueStart, valueEnd - valueStart);
            }
            else if (key is "Contents")
            {
                if (contents is not null)
                    throw new InvalidDataException("a repeated /Contents");
                // Raw bytes, since ContentStreams tests them for a reference or an array.
                contents = dictionary.AsSpan(valueStart, valueEnd - valueStart).ToArray();
            }
        }
    }

    private void AddPage(int[]? streams)
    {
        // One leaf too many closes the reader, through WalkToLocked's handler.
        if (_pages.Count >= _pageCount)
            throw new NotSupportedException($"the page tree has more pages than PDFium's {_pageCount}");

        _pages.Add(streams);
    }

    // A page's content is its set of content streams; a page without /Contents just has none.
    // Null where this reader can't follow a reference.
    private int[]? ContentStreams(byte[]? contents)
    {
        // A page with no /Contents reads as empty content, not as unreadable.
        if (contents is null)
            return [];

        // Only one level of reference is followed: to a stream, or to an array of stream
        // references.
        if (TryReference(contents, out int number))
        {
            // A free or missing object makes just this page unreadable.
            byte[]? value = TryReadObjectValue(number);
            if (value is null)
                return null;

            // A stream object's value starts with its dictionary, so a dictionary here means
            // /Contents names one stream.
            if (IsDictionary(value))
                return [number];

            // Otherwise the referenced value is examined as an array below.
            contents = value;
        }

        if (!TryArray(contents, out var items))
            // A /Contents that is neither a stream nor an array of them.
            return null;

        // Example: "[4 0 R 9 0 R]" yields [4, 9]; one element written in place makes the whole
        // page null.
        var numbers = new int[items.Count];
        for (int i = 0; i < items.Count; ++i)
            if (!TryReference(items[i], out numbers[i]))
                return null;

        return numbers;
    }

    /// <summary>
    /// Used where a missing object breaks the structure, rather than just one page.
    /// </summary>
    private byte[] ReadObjectValue(int number) => TryReadObjectValue(number)
        ?? throw new InvalidDataException($"object {number} is free or missing");

    /// <summary>The value of an object, or null when the cross-reference table has it free or not at all.</summary>
    private byte[]? TryReadObjectValue(int number)
    {
        // Numbers absent from the map, including those dropped by ResolveEntries, read as missing.
        if (!_xref!.TryGetValue(number, out XrefEntry entry))
            return null;

        switch (entry.Type)
        {
            case EntryType.InFile:
                // Object values are usually small, so the window starts at 1 KiB and grows as
                // needed.
                return Parse(entry.Value, windowBytes: ObjectWindowBytes, (syntax, data) =>
                {
                    // The header's number must be the one asked for.
                    ExpectObjectHeader(syntax, number);
                    (int valueStart, int valueEnd) = syntax.SkipValue();
                    // Only the value's bytes are copied out; the window itself is discarded.
                    return data.AsSpan(valueStart, valueEnd - valueStart).ToArray();
                });

            // The entry's Value is the number of the object stream and Index is the position
            // within it.
            case EntryType.Compressed:
                {
                    // A stream number outside the int range names no object.
                    if (entry.Value is <= 0 or > int.MaxValue)
                        return null;

                    ObjectStream stream = GetObjectStream((int)entry.Value);
                    // Both the index and the number recorded at that index must agree with the
                    // cross-reference entry.
                    if (entry.Index >= stream.Numbers.Length || stream.Numbers[entry.Index] != number)
                        throw new InvalidDataException($"object {number} isn't where its object stream says");

                    // The offsets held by ObjectStream are already absolute within its data, with
                    // /First added in.
                    PdfSyntax syntax = new(stream.Data, complete: true) { Position = stream.Offsets[entry.Index] };
                    (int valueStart, int valueEnd) = syntax.SkipValue();
                    return stream.Data.AsSpan(valueStart, valueEnd - valueStart).ToArray();
                }

            // Free and unreadable entries both read as absent.
            default:
                return null;
        }
    }

    /// <summary>
    /// Follows at most one reference; a value that is itself a reference is returned as those
    /// bytes.
    /// </summary>
    private byte[] Resolve(string raw)
    {
        byte[] value = Latin1.GetBytes(raw);
        return TryReference(value, out int number) ? ReadObjectValue(number) : value;
    }

    /// <summary>
    /// Lets /Length, /N, /Count and the like be written either as numbers or as references to them.
    /// </summary>
    private long ResolveInteger(string raw) => ParseInteger(Latin1.GetString(Resolve(raw)));

    private static void ExpectObjectHeader(PdfSyntax syntax, int? number)
    {
        // The generation number is read to get past it; it isn't compared with anything.
        long read = syntax.ReadInteger();
        syntax.ReadInteger();
        syntax.ExpectKeyword("obj");
        // A null number accepts any object header.
        if (number is { } whole && read != whole)
            throw new InvalidDataException($"object {whole} isn't where the cross-reference table says");
    }

    private ObjectStream GetObjectStream(int number)
    {
        // At most four entries, so a linear search is enough; a hit doesn't change the eviction
        // order.
        foreach (var cached in _objectStreams)
            if (cached.Number == number)
                return cached;

        // An object stream must sit directly in the file; one stored inside another object stream
        // is rejected.
        if (!_xref!.TryGetValue(number, out XrefEntry entry) || entry.Type != EntryType.InFile)
            throw new InvalidDataException($"object stream {number} is missing");

        // The header must carry the stream's own number.
        StreamHeader header = ReadStreamHeader(entry.Value, number);
        if (Find(header.Dictionary, "Type") is not { } type || Name(type) != "ObjStm")
            throw new InvalidDataException($"object {number} isn't an object stream");

        // /N and /First may be indirect; Resolve follows one level.
        long count = ResolveInteger(Find(header.Dictionary, "N") ?? throw new InvalidDataException("no /N"));
        long first = ResolveInteger(Find(header.Dictionary, "First") ?? throw new InvalidDataException("no /First"));
        var content = new PooledBytes();
        byte[] data;
        try
        {
            // Object streams may use a PNG predictor and get their own, larger limit.
            AppendStreamData(header, ref content, allowPredictor: true, limit: MaxObjectStreamBytes);
            // Copied out so the cached stream owns its data after the pooled buffer goes back.
            data = content.Span.ToArray();
        }
        finally
        {
            content.Dispose();
        }

        if (count < 0 || count > data.Length || first < 0 || first > data.Length) // the N entries need bytes to header themselves with
            throw new InvalidDataException($"object stream {number} is damaged");

        // The arrays are sized by /N; the check above bounds it by the data length.
        int[] numbers = new int[count];
        int[] offsets = new int[count];
        var syntax = new PdfSyntax(data, complete: true);
        // The header is /N pairs of object number and offset, where each offset counts from
        // /First.
        for (int i = 0; i < count; ++i)
        {
            long objectNumber = syntax.ReadInteger();
            long offset = syntax.ReadInteger();
            // Zero and negative numbers name no object.
            if (objectNumber <= 0 || objectNumber > int.MaxValue || offset < 0 || first + offset >= data.Length)
                throw new InvalidDataException($"object stream {number} is damaged");

            numbers[i] = (int)objectNumber;
            // Example: with /First 20, the pairs "12 0 13 45" put object 12 at 20 and object 13 at
            // 65.
            offsets[i] = (int)(first + offset);
        }

        var result = new ObjectStream(number, data, numbers, offsets);
        // Evicts the oldest inserted entry.
        if (_objectStreams.Count >= CachedObjectStreams)
            _objectStreams.RemoveAt(0);
        _objectStreams.Add(result);
        return result;
    }

    /// <summary>
    /// Returns the stream's dictionary and the absolute file offset of its first data byte.
    /// </summary>
    private StreamHeader ReadStreamHeader(long offset, int? expectedNumber) => Parse(offset, windowBytes: ObjectWindowBytes, (syntax, data) =>
    {
        // The object header is checked against the expected number, when one is given.
        ExpectObjectHeader(syntax, expectedNumber);

        var dictionary = syntax.ReadDictionary();
        syntax.ExpectKeyword("stream");

        // The keyword's line ends with CRLF, LF or CR; the data starts after it.
        int start = syntax.Position;
        // Skips to the end of the keyword's line, so any other bytes on that line are passed over
        // too.
        while (true)
        {
            if (start >= data.Length)
                throw new PdfSyntax.EndOfWindowException();

            byte b = data[start++];
            if (b is (byte)'\n')
                break;
            if (b is (byte)'\r')
            {
                if (start >= data.Length)
                    throw new PdfSyntax.EndOfWindowException();
                // A CR followed by LF counts as one line end; a CR alone also ends the line.
                if (data[start] == '\n')
                    ++start;
                break;
            }
        }

        // The window starts at the object's own offset, so adding start gives a position in the
        // file.
        return new StreamHeader(dictionary, offset + start);
    });

    /// <summary>
    /// Page content goes through here, so by default a predictor is refused and the limit is the
    /// page-wide cap.
    /// </summary>
    private void AppendStream(int number, ref PooledBytes output, bool allowPredictor = false, int limit = MaxContentBytes)
    {
        // Content streams must sit directly in the file, not inside an object stream.
        if (!_xref!.TryGetValue(number, out XrefEntry entry) || entry.Type != EntryType.InFile)
            throw new InvalidDataException($"stream {number} is missing");

        AppendStreamData(ReadStreamHeader(entry.Value, number), ref output, allowPredictor, limit);
    }

    private void AppendStreamData(StreamHeader header, ref PooledBytes output, bool allowPredictor = false, int limit = MaxContentBytes)
    {
        // An external stream (/F) is another file altogether.
        if (Find(header.Dictionary, "F") is not null)
            throw new NotSupportedException("an external stream");

        // /Length may be indirect; ResolveInteger follows one reference.
        long length = ResolveInteger(Find(header.Dictionary, "Length") ?? throw new InvalidDataException("no /Length"));
        // The stream must lie entirely within the file as measured on the handle.
        if (length is < 0 or > int.MaxValue || header.DataOffset + length > _length)
            throw new InvalidDataException("a /Length outside the file");

        // An exact /Length is followed by endstream; anything else is a file a wrong length hides.
        ExpectEndstream(header.DataOffset + length);

        string? filters = Find(header.Dictionary, "Filter");
        // True for Flate, false for no filter; any other filter throws.
        bool compressed = Filter(filters);
        // /DP is accepted as the short name for /DecodeParms.
        Predictor predictor = PredictorOf(Find(header.Dictionary, "DecodeParms") ?? Find(header.Dictionary, "DP"));
        // A predictor is only accepted where the caller allows one and the data is compressed.
        if (predictor.Kind is not 0 && (!allowPredictor || !compressed))
            // An image's sample that happens to read as one of the operators
            // would move where a page gets stamped.
            throw new NotSupportedException("a predictor");

        // The limit is checked against the compressed size here, with some room for
        // compression; the inflating passes below check the decoded size themselves.
        if (length > limit - output.Length + (compressed ? (limit >> 10) + 1024 : 0))
            throw new NotSupportedException("the content is too large");

        // At least one byte is rented, so a zero-length stream still has an array.
        var data = ArrayPool<byte>.Shared.Rent((int)Math.Max(1, length));
        try
        {
            // A short read means the file ended before /Length was reached.
            if (ReadAt(header.DataOffset, data.AsSpan(0, (int)length)) != length)
                throw new InvalidDataException("the file ends inside a stream");

            if (!compressed)
                output.Append(data.AsSpan(0, (int)length));
            else if (predictor.Kind is 0)
                InflateZlib(data, (int)length, ref output, limit);
            else
            {
                // The rows are inflated apart and undone into the output.
                var undone = new PooledBytes();
                try
                {
                    // Inflated into a separate buffer so the predictor can read whole rows before
                    // anything goes to the output.
                    InflateZlib(data, (int)length, ref undone, limit);
                    predictor.Undo(undone.Span, ref output);
                }
                finally
                {
                    undone.Dispose();
                }
            }
        }
        finally
        {
            // Returned even when inflating throws.
            ArrayPool<byte>.Shared.Return(data);
        }
    }

    private void ExpectEndstream(long at)
    {
        // 32 bytes are enough for a little whitespace followed by the 9-byte keyword.
        Span<byte> buffer = stackalloc byte[32];
        // May return fewer bytes near the end of the file, in which case the keyword check fails.
        int read = ReadAt(at, buffer);
        var after = buffer[..read];
        int trivia = 0;
        // Only whitespace may come between the data and the keyword.
        while (trivia < after.Length && PdfSyntax.IsWhitespace(after[trivia]))
            ++trivia;

        // Example: a /Length of 100 with data at 500 requires "endstream" after any whitespace
        // from byte 600.
        if (!after[trivia..].StartsWith("endstream"u8))
            throw new InvalidDataException("a /Length that doesn't end at endstream");
    }

    private static bool Filter(string? raw)
    {
        // No /Filter means the data is used as stored.
        if (raw is null)
            return false;

        // Trimmed so that leading whitespace doesn't hide a "[".
        byte[] value = Latin1.GetBytes(raw.Trim());
        if (value.Length > 0 && value[0] == '[')
        {
            // At most one filter is accepted, even when the filters are written as an array.
            if (!TryArray(value, out var items) || items.Count > 1)
                throw new NotSupportedException("a filter array");
            // An empty filter array filters nothing.
            if (items.Count == 0)
                return false;
            value = items[0];
        }

        // Name decodes # escapes, so an escaped spelling of FlateDecode is accepted too.
        string name = Name(Latin1.GetString(value));
        // "Fl" is the short name for FlateDecode.
        if (name is not ("FlateDecode" or "Fl"))
            throw new NotSupportedException("the filter /" + name);

        return true;
    }

    private Predictor PredictorOf(string? raw)
    {
        // No parameters means no predictor.
        if (raw is null)
            return default;

        // The parameters may be a reference to a dictionary.
        byte[] value = Resolve(raw);
        // An array of parameters is accepted when it has at most one element, matching the single
        // filter.
        if (value.Length > 0 && value[0] == '[')
        {
            if (!TryArray(value, out var items) || items.Count > 1)
                throw new NotSupportedException("decode parameters for several filters");
            if (items.Count == 0)
                return default;
            value = items[0];
        }

        // A null entry in place of parameters means none.
        if (Latin1.GetString(value).Trim() is "null")
            return default;

        var parameters = Dictionary(value);
        // A missing /Predictor defaults to 1, which means no prediction.
        long predictor = Find(parameters, "Predictor") is { } p ? ResolveInteger(p) : 1;
        if (predictor <= 1)
            return default; // no prediction
        // 2 and every value from 3 to 9 are rejected; only the PNG values 10 to 15 go on.
        if (predictor is < 10 or > 15)
            throw new NotSupportedException("a TIFF predictor");

        // Each parameter defaults to the value used when it is missing and may be indirect.
        long colors = Find(parameters, "Colors") is { } c ? ResolveInteger(c) : 1;
        long bits = Find(parameters, "BitsPerComponent") is { } bp ? ResolveInteger(bp) : 8;
        long columns = Find(parameters, "Columns") is { } co ? ResolveInteger(co) : 1;
        // These bounds keep the row width computed in Undo small and positive.
        if (colors is < 1 or > 32 || bits is not 1 and not 2 and not 4 and not 8 and not 16
            || columns is < 1 or > 1 << 20)
            throw new NotSupportedException("unusual predictor parameters");

        // Every value is in int range after the checks above, so the casts can't overflow.
        return new((int)predictor, (int)colors, (int)bits, (int)columns);
    }

    /// <summary>Checks a zlib header and decodes the stream, up to a limit of decoded bytes.</summary>
    private static void InflateZlib(byte[] compressed, int length, ref PooledBytes output, int limit)
    {
        // Deflate can encode a ratio far past output = input; the cap is what makes this bounded memory.
        if (length < 2)
            throw new InvalidDataException("empty Flate data");

        // The two zlib header bytes are checked, then skipped, since DeflateStream reads raw
        // deflate.
        int header = compressed[0], check = compressed[1];
        // Example: 0x78 0x9C passes: method 8, window field 7, 0x789C is 30876 = 31 × 996, and the
        // preset-dictionary bit is clear.
        if ((header & 0x0F) != 8 || header >> 4 > 7 || (header << 8 | check) % 31 != 0 || (check & 32) != 0)
            // Only deflate with a window of at most 32 KiB, a valid header check and no preset dictionary.
            throw new InvalidDataException("not zlib data");

        // The two header bytes are skipped by the offset; only the bytes up to length are given to
        // the decoder.
        using var source = new MemoryStream(compressed, index: 2, count: length - 2, writable: false);
        using var inflate = new DeflateStream(source, CompressionMode.Decompress);
        while (true)
        {
            // Asks for at least 4 KiB of space, or as much as the compressed size, on each pass.
            var window = output.Free(hint: Math.Max(4096, length));
            int read = inflate.Read(window);
            // A zero-byte read means the deflate data has ended.
            if (read == 0)
                return;

            output.Advance(read);
            // Checked after each chunk, so the output may pass the limit by at most one chunk
            // before this throws.
            if (output.Length > limit)
                throw new NotSupportedException("the content is too large");
        }
    }

    private int ReadAt(long offset, Span<byte> destination)
    {
        // A read that lies entirely inside the cached block is served from memory.
        if (_block is not null && offset >= _blockStart && offset + destination.Length <= _blockStart + _blockLength)
        {
            _block.AsSpan((int)(offset - _blockStart), destination.Length).CopyTo(destination);
            return destination.Length;
        }

        // Reads over 32 KiB go to the file directly and leave the block as it is.
        if (destination.Length > 32768)
            return RandomAccess.Read(_file!, destination, offset);

        // A 64 KiB block around the first miss answers further reads near it from memory.
        _block ??= new byte[BlockBytes];
        // Example: offset 100000 starts the block at 90112; since the request is at most 32 KiB
        // and begins no more than 12287 bytes into the block, it fits in the 64 KiB block unless
        // the file ends first.
        _blockStart = Math.Max(0, (offset - 8192) & ~4095L);
        _blockLength = RandomAccess.Read(_file!, _block, _blockStart);

        // Zero when the file ends before the offset.
        int read = (int)Math.Clamp(_blockStart + _blockLength - offset, 0, destination.Length);
        _block.AsSpan((int)(offset - _blockStart), read).CopyTo(destination);
        return read; // fewer only at the end of the file, which the callers already accept
    }

    private T Parse<T>(long offset, int windowBytes, Func<PdfSyntax, byte[], T> parse)
    {
        // Example: an offset at or past _length leaves nothing available and is rejected before
        // any read.
        long available = _length - offset;
        if (offset < 0 || available <= 0)
            throw new InvalidDataException($"offset {offset} is outside the file");

        // The window starts at windowBytes and is quadrupled after each retry.
        for (long grow = windowBytes; ; grow *= 4)
        {
            // The window never runs past the end of the file or past 64 MiB.
            int read = (int)Math.Min(Math.Min(grow, available), MaxWindowBytes);
            byte[] window = new byte[read];
            if (ReadAt(offset, window) != read)
                throw new InvalidDataException("the file ended early");

            try
            {
                // The syntax is told whether the window reaches the end of the file, so running
                // out there reads as a true end of data.
                return parse(new PdfSyntax(window, complete: read == available), window);
            }
            catch (PdfSyntax.EndOfWindowException) when (read < available && read < MaxWindowBytes)
            {
                continue;
            }
            catch (PdfSyntax.EndOfWindowException)
            {
                // The window can't grow any further, so the structure is given up as too large.
                throw new InvalidDataException($"the structure at offset {offset} is too large to read");
            }
        }
    }

    // Small values of PDF's own syntax

    private static string? Find(List<KeyValuePair<string, string>> dictionary, string key)
    {
        // Every pair is examined, so a repeated key throws instead of the first match being
        // returned.
        string? found = null;
        foreach (var (k, value) in dictionary)
            if (k == key)
                found = found is null ? value : throw new InvalidDataException("a repeated /" + key);

        return found;
    }

    /// <summary>
    /// Tests only the opening "&lt;&lt;"; the rest is checked by the parser.
    /// </summary>
    private static bool IsDictionary(byte[] value) => value.Length >= 2 && value[0] == '<' && value[1] == '<';

    private static List<KeyValuePair<string, string>> Dictionary(byte[] value)
    {
        if (!IsDictionary(value))
            throw new InvalidDataException("a dictionary expected");

        // Keys and values are kept as raw text, in the order they appear.
        return new PdfSyntax(value, complete: true).ReadDictionary();
    }

    private static bool TryArray(byte[] value, [NotNullWhen(true)] out List<byte[]>? items)
    {
        items = null;
        if (value.Length == 0 || value[0] != '[')
            return false;

        // Position 1 is just past the "[".
        var syntax = new PdfSyntax(value, complete: true) { Position = 1 };
        var list = new List<byte[]>();
        while (true)
        {
            syntax.SkipWhitespace();
            // An array with no closing "]" throws instead of ending at the last element.
            if (syntax.Position >= value.Length)
                throw new InvalidDataException("an unterminated array");
            if (value[syntax.Position] == ']')
                break;

            // Each element is copied raw, so a nested array or dictionary stays as one element.
            var (start, end) = syntax.SkipValue();
            list.Add(value.AsSpan(start, end - start).ToArray());
        }

        items = list;
        return true;
    }

    private static bool TryReference(byte[] value, out int number)
    {
        number = 0;
        // Splits on whitespace, so a reference written across lines is still recognised.
        string[] words = Latin1.GetString(value).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Example: "12 0 R" gives 12; "0 0 R", a sign, or a fourth word all fail, because
        // NumberStyles.None allows digits only.
        return words.Length == 3 && words[2] == "R"
            && int.TryParse(words[0], NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }

    private static int ParseReference(string raw)
    {
        // Used where a reference is required; anything else throws.
        if (!TryReference(Latin1.GetBytes(raw), out int number))
            throw new InvalidDataException("a reference expected");

        return number;
    }

    /// <summary>
    /// Compares tokens rather than text, so "3 0 R" matches "3  0 R" but not "3 1 R".
    /// </summary>
    private static bool SameReference(string a, string b) => a.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
        .SequenceEqual(b.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    // Decimal only, with an optional sign.
    private static long ParseInteger(string raw)
    {
        // Trimmed first, so the whitespace around a raw value doesn't stop it from parsing.
        if (!long.TryParse(raw.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
            throw new InvalidDataException("an integer expected");

        return value;
    }

    private long ParseOffset(string raw)
    {
        var offset = ParseInteger(raw);
        // Zero is excluded, since the header occupies byte 0.
        if (offset <= 0 || offset >= _length)
            throw new InvalidDataException("an offset outside the file");
        return offset;
    }

    private static long[] Integers(string raw)
    {
        if (!TryArray(Latin1.GetBytes(raw), out var items))
            throw new InvalidDataException("an array expected");

        return items.Select(item => ParseInteger(Latin1.GetString(item))).ToArray(); // an integer; no need to resolve references
    }

    /// <summary>The value as a name, with any leading whitespace removed and its escapes decoded.</summary>
    private static string Name(string raw)
    {
        // The value must begin with a slash after trimming.
        string value = raw.Trim();
        if (value.Length is 0 || value[0] is not '/')
            throw new InvalidDataException("a name expected");

        // The slash is dropped before escapes are decoded.
        return PdfTextString.DecodeName(Latin1.GetBytes(value[1..]));
    }

    /// <summary>
    /// Latin-1 maps every byte to one char and back, so raw values round-trip through strings
    /// unchanged.
    /// </summary>
    private static Encoding Latin1 => Encoding.Latin1;

    // Types

    private readonly record struct XrefEntry(EntryType Type, long Value, int Index, int Generation);

    /// <summary>
    /// For InFile, an entry's Value is a file offset; for Compressed, it is the object stream's
    /// number and Index is the position within it.
    /// </summary>
    private enum EntryType : byte
    {
        Free,
        InFile,
        Compressed,
        Unreadable,
    }

    /// <summary>
    /// The marker for an entry that can't be decided; TryReadObjectValue reads it as absent.
    /// </summary>
    private static readonly XrefEntry Unreadable = new(EntryType.Unreadable, 0, 0, 0);

    /// <summary>
    /// StreamEntries and StreamDictionary are set only for a hybrid section's /XRefStm stream.
    /// </summary>
    private sealed record Section(List<(int Number, XrefEntry Entry)> Entries, List<(int Number, XrefEntry Entry)>? StreamEntries, List<KeyValuePair<string, string>> Trailer, List<KeyValuePair<string, string>>? StreamDictionary);

    /// <summary>
    /// Number is 0 for a node written in place; Next is the index of the next kid to visit.
    /// </summary>
    private sealed class Node(List<byte[]> kids, int number)
    {
        public List<byte[]> Kids { get; } = kids;
        public int Number { get; } = number;
        public int Next { get; set; }
    }

    /// <summary>
    /// Offsets are positions in Data, with /First already added.
    /// </summary>
    private sealed record ObjectStream(int Number, byte[] Data, int[] Numbers, int[] Offsets);

    /// <summary>
    /// DataOffset is the absolute file position of the first data byte.
    /// </summary>
    private readonly record struct StreamHeader(List<KeyValuePair<string, string>> Dictionary, long DataOffset);

    /// <summary>
    /// Kind 0 means no predictor; 10 to 15 mean PNG prediction.
    /// </summary>
    private readonly record struct Predictor(int Kind, int Colors, int BitsPerComponent, int Columns)
    {
        public void Undo(ReadOnlySpan<byte> data, ref PooledBytes output)
        {
            // pixel is the bytes per pixel, at least 1; width is the bytes per row, without its
            // leading type byte.
            int pixel = Math.Max(1, (Colors * BitsPerComponent + 7) / 8);
            // Example: 1 color, 8 bits, 5 columns gives a pixel of 1 and a width of 5, so each row
            // takes 6 bytes of input.
            int width = (Colors * BitsPerComponent * Columns + 7) / 8;
            if (width <= 0)
                throw new InvalidDataException("a damaged predictor");

            // The row before the first row counts as all zeros.
            var previous = new byte[width];
            var row = new byte[width];
            // Only whole rows are decoded; a trailing partial row is dropped.
            for (int at = 0; at + 1 + width <= data.Length; at += 1 + width)
            {
                // Each row carries its own PNG filter type, whichever of 10 to 15 was declared.
                byte kind = data[at];
                var bytes = data.Slice(at + 1, width);
                for (int i = 0; i < width; ++i)
                {
                    // Bytes of the first pixel have no left neighbour and use 0.
                    int left = i < pixel ? 0 : row[i - pixel];
                    int up = previous[i];
                    int upLeft = i < pixel ? 0 : previous[i - pixel];
                    row[i] = kind switch
                    {
                        0 => bytes[i],
                        1 => (byte)(bytes[i] + left),
                        2 => (byte)(bytes[i] + up),
                        3 => (byte)(bytes[i] + (left + up) / 2),
                        4 => (byte)(bytes[i] + Paeth(left, up, upLeft)),
                        _ => throw new InvalidDataException("a damaged PNG predictor row"),
                    };
                }

                // The decoded row then becomes the previous row for the next one.
                output.Append(row);
                (previous, row) = (row, previous);
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            // Picks whichever of left, up and up-left is closest to left + up - up-left.
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            // Ties go to a, then to b.
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    /// <summary>
    /// A mutable struct that owns a rented array; it must be passed by ref, since a copy would
    /// share the array and return it twice.
    /// </summary>
    private struct PooledBytes : IDisposable
    {
        private byte[]? _array;
        public int Length { get; private set; }

        /// <summary>
        /// Empty until the first append.
        /// </summary>
        public readonly ReadOnlySpan<byte> Span => _array is null ? default : _array.AsSpan(0, Length);

        /// <summary>
        /// Goes through the span overload, so one byte grows the buffer the same way a span does.
        /// </summary>
        public void Append(byte value) => Append(new ReadOnlySpan<byte>(in value));

        public void Append(ReadOnlySpan<byte> bytes)
        {
            // Free makes room first, so the copy never runs out of space.
            bytes.CopyTo(Free(bytes.Length));
            Length += bytes.Length;
        }

        /// <summary>
        /// Grows the array to the larger of what is needed, or 4096 bytes at first and twice the
        /// old size after that; it returns the spare space without counting it.
        /// </summary>
        public Span<byte> Free(int hint)
        {
            int needed = Length + Math.Max(hint, 1);
            if (_array is null || _array.Length < needed)
            {
                // The pool may hand back a larger array than asked for; only Length counts as
                // content.
                var larger = ArrayPool<byte>.Shared.Rent(Math.Max(needed, _array is null ? 4096 : _array.Length * 2));
                if (_array is not null)
                {
                    // Only the bytes written so far are carried over before the old array goes
                    // back to the pool.
                    _array.AsSpan(0, Length).CopyTo(larger);
                    ArrayPool<byte>.Shared.Return(_array);
                }
                _array = larger;
            }

            // The caller writes into this span, then calls Advance with the number of bytes
            // written.
            return _array.AsSpan(Length);
        }

        /// <summary>
        /// Records bytes that were written straight into the span Free returned.
        /// </summary>
        public void Advance(int count) => Length += count;

        public void Dispose()
        {
            // Returns the array at most once; later calls find it null.
            if (_array is not null)
                ArrayPool<byte>.Shared.Return(_array);

            _array = null;
            Length = 0;
        }
    }
}
