/*
 * Keeps one PDFium document open per integer source id and makes every native call under the
 * process-wide PdfiumLibrary lock; methods ending in Locked expect the caller to hold it already.
 * LoadDocumentLocked turns a failed load into a PdfOpenException with an error kind and a readable
 * message. Page sizes are cached per source as packed words that can be read without the lock,
 * loaded page handles go through a four-entry LRU, and content readers through a 32-entry LRU
 * list. Before pages are parsed, PrepareToParseLocked charges each new page at the file's average
 * bytes per page. When the total would pass the budget, it reopens the least recently used sources
 * from disk, which drops their parsed data, but only if the file's length, write time and page
 * count still match.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SelsaRel.Pdf.Interop;

namespace SelsaRel.Pdf;

/// <summary>
/// Thread-safe registry of open PDFium documents, keyed by source id.
///
/// <para>One native document is kept open per source id. The catalog keeps a
/// small cache of loaded pages and bounds the parsed data held across all
/// documents by reopening the least recently used ones.</para>
/// </summary>
public sealed class PdfSourceCatalog : IDisposable
{
    // At most this many loaded pages are kept open across all sources.
    private const int LoadedPageCapacity = 4;

    // Keep the limit far above real PDFs while preventing an
    // adversarial bookmark link graph from allocating without bound.
    private const int MaxBookmarks = 100_000;
    /// <summary>
    /// Concurrent so that IsOpen and the page-size fast path can read it without the lock; every
    /// add and remove happens under the lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, OpenSource> _sources = new();
    private readonly LoadedPageCache _pages = new(LoadedPageCapacity);
    /// <summary>
    /// Sum of CountedBytes over all open sources. PrepareToParseLocked, ReopenLocked and
    /// CloseLocked keep it in step, always under the lock.
    /// </summary>
    private long _parsedDataBytes;
    /// <summary>
    /// Grows by one on each PrepareToParseLocked call and is stamped into LastUse, so a smaller
    /// LastUse means a source was used less recently.
    /// </summary>
    private long _useClock;
    private volatile bool _disposed;

    /// <summary>
    /// 128 MiB.
    /// </summary>
    internal const long DefaultParsedDataBudgetBytes = 128L * 1024 * 1024;

    // Once the parsed data of all sources would exceed this budget, the
    // least recently used sources are reopened.
    internal long ParsedDataBudgetBytes { get; set; } = DefaultParsedDataBudgetBytes;
    /// <summary>
    /// Read under the lock so the value matches the sources' counted bytes at a single point in
    /// time.
    /// </summary>
    internal long ParsedDataBytes
    {
        get
        {
            using (PdfiumLibrary.Enter())
            {
                return _parsedDataBytes;
            }
        }
    }

    // Content readers are kept for at most this many sources; the least
    // recently used reader is disposed first.
    internal const int MaxContentReaders = 32;
    /// <summary>
    /// Ordered by use: index 0 is the least recently used reader, and the end of the list is the
    /// most recent.
    /// </summary>
    private readonly List<OpenSource> _readerSources = new();
    internal int ContentReaderCount
    {
        get { using (PdfiumLibrary.Enter()) { return _readerSources.Count; } }
    }

    /// <summary>
    /// Caller holds the lock. On a hit the source moves to the end and keeps its reader. Otherwise
    /// a new reader is created and appended, and readers are disposed from the front until at most
    /// 32 remain; adding a 33rd source disposes and clears the oldest.
    /// </summary>
    internal PdfContentReader ContentReaderLocked(
        OpenSource source,
        Func<PdfContentReader> create)
    {
        int existing = _readerSources.IndexOf(source);
        if (existing >= 0 && source.ContentReader is { } old)
        {
            _readerSources.RemoveAt(existing);
            _readerSources.Add(source);
            return old;
        }

        // Listed but without a reader: the entry is removed first so the source is not listed
        // twice after the Add below.
        if (existing >= 0)
        {
            _readerSources.RemoveAt(existing);
        }
        // A reader held by a source that is not in the list is disposed before it is replaced.
        source.ContentReader?.Dispose();
        var reader = source.ContentReader = create();
        _readerSources.Add(source);
        while (_readerSources.Count > MaxContentReaders)
        {
            var evicted = _readerSources[0];
            _readerSources.RemoveAt(0);
            evicted.ContentReader?.Dispose();
            evicted.ContentReader = null;
        }
        return reader;
    }

    internal int LoadedPageCount
    {
        get { using (PdfiumLibrary.Enter()) { return _pages.Count; } }
    }

    /// <summary>
    /// Open a document under the catalog-assigned <paramref name="sourceId"/>.
    /// Re-opening the same id with a different path closes the old mapping;
    /// re-opening with the same path reuses the existing document handle.
    /// </summary>
    public int Open(int sourceId, string path, string? password = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        using (PdfiumLibrary.Enter())
        {
            // Reopening an id with the same path returns the existing page count without loading
            // the file again.
            return OpenLocked(sourceId, path, password).PageCount;
        }
    }

    /// <summary>
    /// Open and count one path without adding it to the session map. The
    /// document is closed again before this returns.
    /// </summary>
    public static int GetPageCount(string path, string? password = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Touches no catalog state, but still takes the lock because every PDFium call is
        // serialized.
        var fullPath = Path.GetFullPath(path);
        using (PdfiumLibrary.Enter())
        {
            var doc = LoadDocumentLocked(fullPath, password);
            try
            {
                return PdfiumNative.FPDF_GetPageCount(doc);
            }
            finally
            {
                // The document is closed even when counting throws.
                PdfiumNative.FPDF_CloseDocument(doc);
            }
        }
    }

    /// <summary>
    /// Lock-free, so the answer can already be stale if another thread closes or opens the id.
    /// </summary>
    public bool IsOpen(int sourceId) => _sources.ContainsKey(sourceId);

    public void Close(int sourceId)
    {
        using (PdfiumLibrary.Enter())
        {
            CloseLocked(sourceId);
        }
    }

    public void CloseAll()
    {
        using (PdfiumLibrary.Enter())
        {
            // ConcurrentDictionary.Keys is a snapshot, so CloseLocked may remove entries while the
            // loop runs.
            foreach (var id in _sources.Keys)
            {
                CloseLocked(id);
            }
        }
    }

    /// <summary>Page size in PDF points (1 pt = 1/72 inch).</summary>
    public PageSize GetPageSize(int sourceId, int pageIndex)
    {
        // The source is looked up and the index checked without the lock, so a cached size costs
        // no lock at all.
        var source = GetSource(sourceId);
        CheckPageIndex(source, pageIndex);
        // Lock-free fast path for sizes that were already read.
        if (source.TryGetCachedSize(pageIndex, out var size))
        {
            return size;
        }

        using (PdfiumLibrary.Enter())
        {
            // The source is looked up again under the lock, since it may have been closed or
            // replaced since the first lookup.
            return GetPageSizeLocked(GetSource(sourceId), pageIndex);
        }
    }

    /// <summary>Flatten the document's bookmark tree into document order.</summary>
    public IReadOnlyList<PdfBookmark> GetBookmarks(int sourceId)
    {
        // Depth-first walk with an explicit stack. The sibling is pushed before the child, so the
        // child pops first and the output is in pre-order. For example, A with child A1 and
        // sibling B gives A, A1, B. The visited set breaks link cycles, and MaxBookmarks caps the
        // output.
        using (PdfiumLibrary.Enter())
        {
            var doc = GetSource(sourceId).Document;
            var list = new List<PdfBookmark>();
            var visited = new HashSet<nint>();
            var stack = new Stack<(nint Item, int Depth)>();
            // Parent 0 asks for the first top-level bookmark.
            var first = PdfiumNative.FPDFBookmark_GetFirstChild(doc, 0);
            if (first != 0)
            {
                stack.Push((first, 0));
            }

            while (stack.Count > 0 && list.Count < MaxBookmarks)
            {
                var (item, depth) = stack.Pop();
                // A handle reached a second time through a cycle or shared link is skipped.
                if (!visited.Add(item))
                {
                    continue;
                }

                list.Add(new PdfBookmark(
                    GetBookmarkTitle(item),
                    depth,
                    GetBookmarkPage(doc, item)));

                var sibling = PdfiumNative.FPDFBookmark_GetNextSibling(doc, item);
                if (sibling != 0 && !visited.Contains(sibling))
                {
                    stack.Push((sibling, depth));
                }

                var child = PdfiumNative.FPDFBookmark_GetFirstChild(doc, item);
                if (child != 0 && !visited.Contains(child))
                {
                    stack.Push((child, depth + 1));
                }
            }

            return list;
        }
    }

    /// <summary>
    /// Disposing twice does nothing. _disposed is set only after every source is closed, and
    /// because it is volatile, lock-free callers of GetSource see it.
    /// </summary>
    public void Dispose()
    {
        using (PdfiumLibrary.Enter())
        {
            if (_disposed)
            {
                return;
            }

            foreach (var id in _sources.Keys)
            {
                CloseLocked(id);
            }

            _disposed = true;
        }
    }

    /// <summary>
    /// Open a source with the process lock already held, so compound
    /// operations can run without releasing the lock in between.
    /// </summary>
    internal OpenSource OpenLocked(int sourceId, string path, string? password = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var fullPath = Path.GetFullPath(path);
        if (_sources.TryGetValue(sourceId, out var existing))
        {
            // The path comparison ignores case on Windows. The password is not compared, so a
            // matching path returns the existing source even if a different password is passed.
            if (string.Equals(existing.Path, fullPath, PathComparison))
            {
                return existing;
            }

            // The old mapping is closed before the new file is loaded, so if the load throws, the
            // id is left unmapped.
            CloseLocked(sourceId);
        }

        var document = LoadDocumentLocked(fullPath, password);
        // The stamp lets ReopenLocked detect a changed file later. A length of -1 means the stamp
        // could not be read, which turns off reopening for this source.
        var (fileLength, stamp) = GetFileStamp(fullPath);
        var source = new OpenSource(
            sourceId,
            fullPath,
            password,
            document,
            PdfiumNative.FPDF_GetPageCount(document),
            fileLength,
            stamp);
        _sources[sourceId] = source;
        return source;
    }

    internal OpenSource GetSource(int sourceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _sources.TryGetValue(sourceId, out var source)
            ? source
            : throw new InvalidOperationException(
                $"PDF source {sourceId} is not open.");
    }

    /// <summary>
    /// Returns the stored password only when the id is still mapped to the same full path;
    /// otherwise it returns null.
    /// </summary>
    internal string? GetPassword(int sourceId, string fullPath) =>
        _sources.TryGetValue(sourceId, out var source) &&
        string.Equals(source.Path, fullPath, PathComparison)
            ? source.Password
            : null;

    /// <summary>
    /// Caller holds the lock. A read failure reports the page number 1-based, so index 0 appears as
    /// page 1.
    /// </summary>
    internal static PageSize GetPageSizeLocked(OpenSource source, int pageIndex)
    {
        CheckPageIndex(source, pageIndex);
        if (source.TryGetCachedSize(pageIndex, out var cached))
        {
            return cached;
        }

        if (PdfiumNative.FPDF_GetPageSizeByIndexF(
                source.Document,
                pageIndex,
                out var size) == 0)
        {
            throw new InvalidDataException(
                $"Page {pageIndex + 1} of '{source.Path}' is damaged or missing.");
        }

        var result = new PageSize(size.Width, size.Height);
        source.CacheSize(pageIndex, result);
        return result;
    }

    /// <summary>
    /// Returns a cached handle with owned false, or loads the page. With cache true the cache owns
    /// the new handle and closes it when the handle is evicted or its source is reopened or closed.
    /// With cache false, owned is true and the caller must close the handle.
    /// </summary>
    internal IntPtr GetPageLocked(
        OpenSource source,
        int pageIndex,
        bool cache,
        out bool owned)
    {
        CheckPageIndex(source, pageIndex);
        owned = false;
        if (_pages.TryGet(source.SourceId, pageIndex, out var cached))
        {
            return cached;
        }

        // Keep the parsed data within budget before the page is parsed.
        // The page is charged to the budget before it is loaded, so the budget is already charged
        // even if the load below then fails.
        PrepareToParseLocked(
            source,
            new ReadOnlySpan<int>(in pageIndex));
        var page = PdfiumNative.FPDF_LoadPage(source.Document, pageIndex);
        if (page == 0)
        {
            throw new InvalidDataException(
                $"Page {pageIndex + 1} of '{source.Path}' could not be loaded.");
        }

        if (cache)
        {
            _pages.Add(source.SourceId, pageIndex, page);
        }
        else
        {
            owned = true;
        }
        return page;
    }

    /// <summary>
    /// Record a use of the source and account for the given pages before
    /// the caller parses them. When the not yet parsed pages would push the
    /// parsed data over the budget, the least recently used sources are
    /// reopened until the new pages fit. A source that cannot be reopened
    /// is no longer counted or reset.
    /// </summary>
    internal void PrepareToParseLocked(
        OpenSource source,
        ReadOnlySpan<int> pageIndices,
        bool privateCopy = false)
    {
        // The use is stamped even when nothing ends up being counted, so this source moves to the
        // back of the eviction order.
        source.LastUse = ++_useClock;
        // A source that cannot be reopened adds nothing to the total, because its CountedBytes is
        // always 0.
        if (!source.CanReopen)
        {
            return;
        }

        // For example, a 10 MiB file with 100 pages gives BytesPerPage 104857. For pages [3, 4]
        // with page 3 already parsed, one page is unparsed, so newBytes is 104857.
        long newBytes = source.CountUnparsed(pageIndices, privateCopy)
            * source.BytesPerPage;
        if (newBytes == 0)
        {
            return;
        }

        // Only sources that hold counted bytes are candidates, oldest first. This source was just
        // stamped, so it comes last. The loop stops once the new pages fit or the candidates run
        // out, and the bytes are then charged even if the total is still over budget.
        if (_parsedDataBytes + newBytes > ParsedDataBudgetBytes)
        {
            // OrderBy buffers the whole sequence before yielding, so ReopenLocked can change the
            // sources while the loop runs.
            foreach (var other in _sources.Values
                .Where(s => s.CountedBytes > 0)
                .OrderBy(s => s.LastUse))
            {
                if (_parsedDataBytes + newBytes <= ParsedDataBudgetBytes)
                {
                    break;
                }

                ReopenLocked(other);
            }
        }

        // Only the change in CountedBytes is added, because MarkParsed counts only pages whose bit
        // was not yet set.
        long before = source.CountedBytes;
        source.MarkParsed(pageIndices, privateCopy);
        _parsedDataBytes += source.CountedBytes - before;
    }

    /// <summary>
    /// Loads a new copy of the file only when its length and write time still match the stamp taken
    /// at open. A failed open is swallowed, and a changed page count discards the new copy.
    /// </summary>
    private void ReopenLocked(OpenSource source)
    {
        nint fresh = 0;
        try
        {
            var (length, stamp) = GetFileStamp(source.Path);
            if (length == source.FileLength && stamp == source.LastWriteTimeUtc)
            {
                fresh = LoadDocumentLocked(source.Path, source.Password);
            }
        }
        catch (PdfOpenException)
        {
        }
        if (fresh != 0 && PdfiumNative.FPDF_GetPageCount(fresh) != source.PageCount)
        {
            PdfiumNative.FPDF_CloseDocument(fresh);
            fresh = 0;
        }

        // Subtracted before CanReopen can become false; after that, CountedBytes reads 0 and the
        // subtraction would leave the total too high.
        _parsedDataBytes -= source.CountedBytes;
        source.ClosePrivateCopyLocked();
        if (fresh == 0)
        {
            // The file changed or could not be opened again, so this
            // source is no longer reset or counted against the budget.
            source.CanReopen = false;
            return;
        }

        // Pages of the old document are all closed before that document
        // goes.
        _pages.RemoveSource(source.SourceId);
        PdfiumNative.FPDF_CloseDocument(source.Document);
        source.Document = fresh;
        // Only the main bitmap is cleared here; ClosePrivateCopyLocked has already cleared the
        // copy's bitmap.
        source.ClearParsed();
        source.ReopenCount++;
    }

    /// <summary>
    /// An unknown id does nothing. Pages, the private copy and the reader are released before the
    /// document itself is closed.
    /// </summary>
    private void CloseLocked(int sourceId)
    {
        if (_sources.TryRemove(sourceId, out var source))
        {
            _parsedDataBytes -= source.CountedBytes;
            _pages.RemoveSource(sourceId);
            source.ClosePrivateCopyLocked();
            source.ContentReader?.Dispose();
            source.ContentReader = null;
            _readerSources.Remove(source);
            PdfiumNative.FPDF_CloseDocument(source.Document);
        }
    }

    internal static IntPtr LoadDocumentLocked(string fullPath, string? password)
    {
        // Checked first so a missing file is reported as FileNotFound without calling PDFium.
        if (!File.Exists(fullPath))
        {
            throw new PdfOpenException(
                fullPath,
                PdfOpenError.FileNotFound,
                $"The file '{fullPath}' was not found.");
        }

        var doc = PdfiumNative.FPDF_LoadDocument(
            ToNativePath(fullPath),
            string.IsNullOrEmpty(password) ? null : password);
        if (doc != 0)
        {
            return doc;
        }

        // Read straight after the failed load, before any other PDFium call can replace the error.
        ulong error = PdfiumNative.FPDF_GetLastError().Value;
        var (kind, message) = error switch
        {
            PdfiumNative.FPDF_ERR_FILE =>
                (PdfOpenError.FileNotFound, $"The file '{fullPath}' could not be opened. It may be locked by another program or access may be denied."),
            PdfiumNative.FPDF_ERR_FORMAT =>
                (PdfOpenError.BadFormat, $"'{fullPath}' is not a PDF or is damaged beyond repair."),
            PdfiumNative.FPDF_ERR_PASSWORD =>
                (PdfOpenError.PasswordRequired, password is null
                    ? $"'{fullPath}' is password protected."
                    : $"The password for '{fullPath}' is incorrect."),
            PdfiumNative.FPDF_ERR_SECURITY =>
                (PdfOpenError.UnsupportedSecurity, $"'{fullPath}' uses an unsupported security (encryption) scheme."),
            _ => (PdfOpenError.Unknown, $"'{fullPath}' could not be opened (PDFium error {error})."),
        };

        throw new PdfOpenException(fullPath, kind, message);
    }

    /// <summary>
    /// FileInfo throws FileNotFoundException, an IOException, for a missing file. Such failures
    /// return length -1, which never matches a real file length.
    /// </summary>
    private static (long Length, DateTime LastWriteTimeUtc) GetFileStamp(string fullPath)
    {
        try
        {
            var info = new FileInfo(fullPath);
            return (info.Length, info.LastWriteTimeUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (-1, default);
        }
    }

    /// <summary>
    /// Paths of 260 characters or more get an extended-length prefix. For example,
    /// \\server\share\a.pdf becomes \\?\UNC\server\share\a.pdf and C:\long\a.pdf becomes
    /// \\?\C:\long\a.pdf. Paths that already have the prefix are left as they are.
    /// </summary>
    private static string ToNativePath(string fullPath)
    {
        // Keep ordinary absolute paths byte-for-byte unchanged. Very long
        // Windows paths otherwise fail before they can reach any PDF.
        if (!OperatingSystem.IsWindows() ||
            fullPath.Length < 260 ||
            fullPath.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return fullPath;
        }

        return fullPath.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + fullPath[2..]
            : @"\\?\" + fullPath;
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// The unsigned cast also rejects negative indices: -1 becomes 4294967295, which is never below
    /// PageCount.
    /// </summary>
    private static void CheckPageIndex(OpenSource source, int pageIndex)
    {
        if ((uint)pageIndex >= (uint)source.PageCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageIndex),
                pageIndex,
                $"'{source.Path}' has {source.PageCount} page(s).");
        }
    }

    /// <summary>
    /// First asks with a null buffer for the size in bytes of the UTF-16 title including its
    /// terminator, then fills a char array of that length and drops the terminator. For example,
    /// "Intro" needs 12 bytes, so 6 chars are read and 5 are kept. A size of 2 bytes or less gives
    /// an empty string.
    /// </summary>
    private static unsafe string GetBookmarkTitle(nint bookmark)
    {
        var bytes = PdfiumNative.FPDFBookmark_GetTitle(
            bookmark,
            null,
            new CULong(0)).Value;
        if (bytes <= sizeof(char) || bytes > int.MaxValue)
        {
            return string.Empty;
        }

        var title = new char[(int)bytes / sizeof(char)];
        fixed (char* buffer = title)
        {
            PdfiumNative.FPDFBookmark_GetTitle(
                bookmark,
                buffer,
                new CULong(bytes));
        }

        return new string(title, 0, title.Length - 1);
    }

    /// <summary>
    /// Uses the bookmark's own destination, or else the destination of its action when that
    /// action's type is 1. Returns -1 when neither is found.
    /// </summary>
    private static int GetBookmarkPage(nint document, nint bookmark)
    {
        var dest = PdfiumNative.FPDFBookmark_GetDest(document, bookmark);
        if (dest == 0)
        {
            var action = PdfiumNative.FPDFBookmark_GetAction(bookmark);
            if (action != 0 &&
                (long)PdfiumNative.FPDFAction_GetType(action).Value == PdfiumNative.PDFACTION_GOTO)
            {
                dest = PdfiumNative.FPDFAction_GetDest(document, action);
            }
        }

        return dest == 0
            ? -1
            : PdfiumNative.FPDFDest_GetDestPageIndex(document, dest);
    }
    /// <summary>
    /// Per-document state shared by the catalog: the native handle, a parsed-page bitmap for the
    /// document and another for its private copy, the page-size cache and the reader.
    /// </summary>
    internal sealed class OpenSource(
        int sourceId,
        string path,
        string? password,
        IntPtr document,
        int pageCount,
        long fileLength,
        DateTime lastWriteTimeUtc)
    {
        // Width and height are packed as two 32-bit floats into one word so
        // cached sizes can be read without the lock. 0 means not cached.
        private readonly long[] _packedSizes = new long[Math.Max(pageCount, 0)];
        /// <summary>
        /// One bit per page, rounded up to whole 64-bit words; 130 pages need 3 words.
        /// </summary>
        private readonly ulong[] _parsed = new ulong[(Math.Max(pageCount, 0) + 63) / 64];
        private int _parsedPages;
        private readonly ulong[] _copyParsed =
            new ulong[(Math.Max(pageCount, 0) + 63) / 64];
        private int _copyParsedPages;

        public int SourceId { get; } = sourceId;
        public string Path { get; } = path;
        public string? Password { get; } = password;
        public IntPtr Document { get; set; } = document;
        public int PageCount { get; } = pageCount;
        public long FileLength { get; } = fileLength;
        public DateTime LastWriteTimeUtc { get; } = lastWriteTimeUtc;
        /// <summary>
        /// Always at least 1, including for empty files, zero pages or an unreadable length of -1.
        /// </summary>
        public long BytesPerPage { get; } = Math.Max(1, fileLength / Math.Max(1, pageCount));
        /// <summary>
        /// False when the file stamp could not be read at open; ReopenLocked also sets it false
        /// when a reopen fails.
        /// </summary>
        public bool CanReopen { get; set; } = fileLength >= 0;
        public long LastUse { get; set; }
        public int ReopenCount { get; set; }
        public bool? NeedsPrivateCopy { get; set; }
        public HashSet<int> PrewrapPages { get; } = new();
        public PrivateSourceCopy? PrivateCopy { get; set; }
        public PdfContentReader? ContentReader { get; set; }

        // Each parsed page counts as the file's average bytes per page.
        // A source that can no longer be reopened counts as zero.
        public long CountedBytes => CanReopen ? (_parsedPages + _copyParsedPages) * BytesPerPage : 0;

        /// <summary>
        /// p &gt;&gt; 6 picks the word. C# masks a ulong shift count to 6 bits, so 1UL &lt;&lt; p
        /// selects bit p mod 64; page 70 is bit 6 of word 1.
        /// </summary>
        public int CountUnparsed(ReadOnlySpan<int> pageIndices, bool privateCopy = false)
        {
            var bits = privateCopy ? _copyParsed : _parsed;
            int n = 0;
            foreach (int p in pageIndices)
            {
                if ((bits[p >> 6] & (1UL << p)) == 0)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Each page is counted only when its bit goes from clear to set, which keeps the counters
        /// equal to the number of set bits.
        /// </summary>
        public void MarkParsed(ReadOnlySpan<int> pageIndices, bool privateCopy = false)
        {
            var bits = privateCopy ? _copyParsed : _parsed;
            foreach (int p in pageIndices)
            {
                ulong bit = 1UL << p;
                if ((bits[p >> 6] & bit) == 0)
                {
                    bits[p >> 6] |= bit;
                    if (privateCopy) _copyParsedPages++; else _parsedPages++;
                }
            }
        }

        public void ClearParsed()
        {
            Array.Clear(_parsed);
            _parsedPages = 0;
        }

        public void ClosePrivateCopyLocked()
        {
            PrivateCopy?.CloseLocked();
            PrivateCopy = null;
            Array.Clear(_copyParsed);
            _copyParsedPages = 0;
        }

        /// <summary>
        /// A stored 0 means nothing is cached yet, so a page whose width and height are both +0.0
        /// is read from the document every time.
        /// </summary>
        public bool TryGetCachedSize(int pageIndex, out PageSize size)
        {
            long packed = Volatile.Read(in _packedSizes[pageIndex]);
            size = new PageSize(
                BitConverter.Int32BitsToSingle((int)(packed >> 32)),
                BitConverter.Int32BitsToSingle((int)packed));
            return packed != 0;
        }

        public void CacheSize(int pageIndex, PageSize size)
        {
            // Width goes in the high 32 bits. The uint cast keeps a negative height bit pattern,
            // such as -1.0f, from sign-extending over the width.
            long packed = ((long)BitConverter.SingleToInt32Bits(size.Width) << 32)
                | (uint)BitConverter.SingleToInt32Bits(size.Height);
            // The word is written and read as a single 64-bit value, so a lock-free reader sees
            // either 0 or a complete pair.
            Volatile.Write(ref _packedSizes[pageIndex], packed);
        }
    }

    // Exact LRU over a tiny page set. Everything here runs with the PDFium
    // lock held, so the structure needs no synchronization of its own.
    private sealed class LoadedPageCache(int capacity)
    {
        /// <summary>
        /// Maps each key to its list node for constant-time lookup. The front of _lru is the most
        /// recently used page.
        /// </summary>
        private readonly Dictionary<(int SourceId, int PageIndex), LinkedListNode<(int SourceId, int PageIndex, nint Page)>> _map = new();
        private readonly LinkedList<(int SourceId, int PageIndex, nint Page)> _lru = new();

        public int Count => _lru.Count;

        public bool TryGet(int sourceId, int pageIndex, out nint page)
        {
            if (_map.TryGetValue((sourceId, pageIndex), out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                page = node.Value.Page;
                return true;
            }

            page = 0;
            return false;
        }

        public void Add(int sourceId, int pageIndex, nint page)
        {
            // Callers use TryGet first, so the key is new here. Once the count passes capacity,
            // the least recently used page is removed and its handle closed; with capacity 4, the
            // fifth Add closes the oldest page.
            _map[(sourceId, pageIndex)] = _lru.AddFirst((sourceId, pageIndex, page));
            while (_lru.Count > capacity)
            {
                var victim = _lru.Last!;
                _lru.RemoveLast();
                _map.Remove((victim.Value.SourceId, victim.Value.PageIndex));
                PdfiumNative.FPDF_ClosePage(victim.Value.Page);
            }
        }

        public void RemoveSource(int sourceId)
        {
            // next is captured before the node is unlinked, so the walk can go on after a removal.
            for (var node = _lru.First; node is not null;)
            {
                var next = node.Next;
                if (node.Value.SourceId == sourceId)
                {
                    _lru.Remove(node);
                    _map.Remove((node.Value.SourceId, node.Value.PageIndex));
                    PdfiumNative.FPDF_ClosePage(node.Value.Page);
                }

                node = next;
            }
        }
    }
}
