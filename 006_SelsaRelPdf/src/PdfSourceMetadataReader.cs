/*
 * Builds a SourceMetadata record for one PDF source path. Read resolves the full path and the
 * source's password, then checks the memoising cache under a key built from both. On a miss,
 * ReadFileFacts takes size, UTC times and both hashes from the file itself. ReadDocumentMetadata
 * then opens the file with PdfPig for document-information entries and XMP, and asks PDFium for
 * the eight standard keys only when PdfPig yields no entries. A missing or unreadable file
 * surfaces as a FileNotFound PdfOpenException, while parse failures only leave metadata absent.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Tokens;
using SelsaRel.Core.Export;
using SelsaRel.Pdf.Interop;

namespace SelsaRel.Pdf;

/// <summary>
/// Reads the identity metadata of one PDF source: the document information
/// dictionary and XMP together with the file's own filesystem and integrity
/// facts.
///
/// * <b>Filesystem times are UTC</b> — creation from
///   <see cref="FileInfo.CreationTimeUtc"/>, last write from
///   <see cref="FileInfo.LastWriteTimeUtc"/>. A creation time in 1601 or
///   earlier (the value the operating system reports for "unknown") is
///   reported as absent.
///
/// * <b>Hashes are lowercase hexadecimal</b> — MD5 and SHA-1, computed in one
///   pass over the bytes.
///
/// * <b>Document information keys are taken verbatim</b> — a key missing from
///   the dictionary is absent from the result, never an empty string.
///
/// Results are memoised in a <see cref="SourceMetadataCache"/>.
/// </summary>
public sealed class PdfSourceMetadataReader : ISourceMetadataReader
{
    /// <summary>
    /// The document-information keys read through PDFium when PdfPig finds
    /// no entries.
    /// </summary>
    internal static readonly string[] StandardKeys =
    {
        "Title", "Author", "Subject", "Keywords",
        "Creator", "Producer", "CreationDate", "ModDate"
    };

    // Large enough that MD5 and SHA-1 are bound by the disk rather than by a
    // read per megabyte.
    private const int HashBufferBytes = 1 << 20;

    // A chain of references is followed to this depth and no further; a cycle
    // produces a value that is absent.
    private const int MaxReferenceHops = 8;

    /// <summary>
    /// Supplies each source's password, which both PdfPig and PDFium need to open an encrypted
    /// document.
    /// </summary>
    private readonly PdfSourceCatalog _catalog;
    /// <summary>
    /// Shared by every Read on this instance; a hit returns before the file is hashed or parsed.
    /// </summary>
    private readonly SourceMetadataCache _cache;

    /// <summary>
    /// The default budget is 64 × 1024 × 1024 = 67,108,864 bytes, passed on as cacheBytes.
    /// </summary>
    public PdfSourceMetadataReader(PdfSourceCatalog catalog)
        : this(catalog, 64L * 1024 * 1024)
    {
    }

    internal PdfSourceMetadataReader(PdfSourceCatalog catalog, long cacheBytes)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Zero is accepted; only a negative budget is rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(cacheBytes);
        _catalog = catalog;
        _cache = new SourceMetadataCache(cacheBytes);
    }

    /// <summary>
    /// Half the processor count, clamped to between one and four.
    /// </summary>
    public int MaxParallelism => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    internal int CachedCount => _cache.Count;

    public SourceMetadata Read(int sourceId, string sourcePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);
        // Relative paths are resolved against the current directory here, so the catalog lookup,
        // the cache key and every later open all see the same absolute form.
        var fullPath = Path.GetFullPath(sourcePath);

        // An encrypted document cannot be read until it has been
        // authenticated, so the source's password is passed along.
        return Read(fullPath, _catalog.GetPassword(sourceId, fullPath), cancellationToken);
    }

    internal SourceMetadata Read(string fullPath, string password, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (SourceMetadataCache.KeyFor(fullPath, password) is not { } key)
            // No cache key could be made for this file: the source could not
            // be read, and the library's typed error is the handled outcome.
            throw NotFound(fullPath);

        // A cached record is returned as is; the file's current size, times and hashes are not
        // re-checked.
        if (_cache.TryGet(key, out var cached))
            return cached;

        // File facts come first, so a missing file throws here before PdfPig or PDFium try to open
        // it.
        var facts = ReadFileFacts(fullPath, cancellationToken);
        var (info, xmp) = ReadDocumentMetadata(fullPath, password, cancellationToken);

        // The facts record carries an empty Info and a null Xmp; the with-expression replaces both
        // and keeps size, times and hashes.
        var metadata = facts with { Info = info, Xmp = xmp };
        // Only a fully built record is cached; any exception above leaves the cache unchanged.
        _cache.Add(key, metadata);
        return metadata;
    }

    // ---- file facts and hashes -------------------------------------------

    internal static SourceMetadata ReadFileFacts(string fullPath, CancellationToken cancellationToken)
    {
        FileInfo file;
        try
        {
            // A malformed path can throw ArgumentException or NotSupportedException, and Exists
            // reports false for a file it cannot reach; all of these map to the same not-found
            // error.
            file = new FileInfo(fullPath);
            if (!file.Exists)
                throw NotFound(fullPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                        or ArgumentException or NotSupportedException)
        {
            throw NotFound(fullPath);
        }

        DateTime? creation =
            file.CreationTimeUtc.Year > 1601 ? file.CreationTimeUtc : null;

        // Hashing opens its own stream after these checks, so Length and the times come from this
        // FileInfo rather than from the pass over the bytes.
        var (md5, sha1) = ComputeHashes(fullPath, cancellationToken);

        return new SourceMetadata(
            new Dictionary<string, string>(),
            null,
            creation,
            file.LastWriteTimeUtc,
            file.Length,
            md5,
            sha1);
    }

    /// <summary>
    /// One sequential pass computes both hashes. Uses
    /// <see cref="FileAccess.Read"/> with full sharing, so a source another
    /// reader already holds is not disturbed. A file that disappears after the
    /// existence check raises the not-found error; one that becomes
    /// unreadable mid-pass yields absent hashes.
    /// </summary>
    private static (string? Md5, string? Sha1) ComputeHashes(
        string fullPath, CancellationToken cancellationToken)
    {
        // IncrementalHash lets both digests be fed from the same chunk without holding the whole
        // file in memory.
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);

        // Reads are bounded by HashBufferBytes; the rented array is at least that long.
        var buffer = ArrayPool<byte>.Shared.Rent(HashBufferBytes);
        try
        {
            // A bufferSize of 0 turns off FileStream's internal buffer, so each Read fills the 1
            // MiB array directly.
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 0, FileOptions.SequentialScan);

            int read;
            while ((read = stream.Read(buffer, 0, HashBufferBytes)) > 0)
            {
                // Cancellation is checked once per chunk, so a cancel is noticed after at most one
                // more 1 MiB read.
                cancellationToken.ThrowIfCancellationRequested();
                md5.AppendData(buffer, 0, read);
                sha1.AppendData(buffer, 0, read);
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // Deleted between the existence check and this read: the source
            // cannot be read, and the library's typed error is the handled
            // outcome.
            throw NotFound(fullPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Both hashes become absent together; a partial digest is never returned.
            return (null, null);
        }
        finally
        {
            // Runs on every path, including the not-found rethrow and cancellation.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // Lowercase hex gives 32 characters for MD5 and 40 for SHA-1.
        return (Convert.ToHexStringLower(md5.GetHashAndReset()),
                Convert.ToHexStringLower(sha1.GetHashAndReset()));
    }

    // ---- document metadata -----------------------------------------------

    private static (IReadOnlyDictionary<string, string> Info, byte[]? Xmp) ReadDocumentMetadata(
        string fullPath, string password, CancellationToken cancellationToken)
    {
        Dictionary<string, string>? info = null;
        byte[]? xmp = null;

        try
        {
            // This is a second, independent open of the file, with a 64 KiB buffer and
            // random-access hinting.
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.RandomAccess);
            using var document = PdfDocument.Open(stream, new ParsingOptions
            {
                // A damaged cross-reference table is repaired rather than
                // failing the read.
                UseLenientParsing = true,
                Password = password ?? "",
                SkipMissingFonts = true
            });

            // Info is null here when reading the dictionary failed and empty when the document has
            // none; both lead to the PDFium fallback below.
            info = ReadInfo(document);
            xmp = ReadXmp(document);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            // Structural corruption that survives lenient repair: leave both
            // absent.
        }

        // The token is not passed into PdfPig, so it is checked once parsing ends and before
        // PDFium is opened.
        cancellationToken.ThrowIfCancellationRequested();

        if (info is null or { Count: 0 })
        {
            // PdfPig produced nothing, so PDFium's own reader is asked for the
            // standard keys.
            var fromPdfium = ReadStandardKeys(fullPath, password);
            // A fallback that also finds nothing keeps PdfPig's result; XMP always comes from
            // PdfPig alone.
            if (fromPdfium.Count > 0)
                info = fromPdfium;
        }

        // Info is never null in the result; Xmp may be.
        return (info ?? new Dictionary<string, string>(), xmp);
    }

    /// <summary>
    /// The text of every document-information entry PdfPig exposes. Empty
    /// when the document has no such dictionary; <c>null</c> when reading it
    /// fails.
    /// </summary>
    private static Dictionary<string, string>? ReadInfo(PdfDocument document)
    {
        DictionaryToken? infoDictionary;
        try
        {
            // A missing Information object or dictionary gives an empty result below rather than
            // null.
            infoDictionary = document.Information?.DocumentInformationDictionary;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Null rather than empty marks a read failure; the caller treats both as no entries.
            return null;
        }

        // Every entry of the dictionary is converted to text; an entry whose
        // value has no textual form is left out.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (infoDictionary is null) return result;

        foreach (var (key, value) in infoDictionary.Data)
        {
            if (string.IsNullOrEmpty(key)) continue;

            try
            {
                // ToText may resolve references through document.Structure, which can throw for a
                // damaged object; then only that entry is lost.
                if (ToText(document, value) is { } text)
                    result[key] = text;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A value that cannot even be decoded. Absent, like the
                // other per-entry failures.
            }
        }

        return result;
    }

    /// <summary>
    /// Render <paramref name="token"/> to text: string tokens (either
    /// encoding), names, numbers and booleans. <c>null</c> for a token type
    /// with no textual meaning — the key is then absent from the result.
    /// </summary>
    private static string? ToText(PdfDocument document, IToken token)
    {
        // Indirect references are followed to the object's own token. Depth
        // is bounded, so a cycle produces a value that is absent rather than
        // a hang.
        for (var hops = 0; token is IndirectReferenceToken reference; hops++)
        {
            // At most eight references are followed: hops 0 to 7 each dereference, and a value
            // still a reference when hops reaches 8 is absent. An object that refers to itself
            // therefore stops after eight lookups.
            if (hops == MaxReferenceHops) return null;
            token = document.Structure.GetObject(reference.Data).Data;
        }

        // UTF-16 strings already hold decoded text and only lose trailing NULs; other strings and
        // hex strings go to PdfTextString.Decode as raw bytes. Numbers use the invariant culture:
        // 42 becomes "42", 0.5 becomes "0.5".
        return token switch
        {
            StringToken { EncodedWith: StringToken.Encoding.Utf16 or StringToken.Encoding.Utf16BE } s
                => s.Data.TrimEnd('\0'),
            StringToken s => PdfTextString.Decode(s.GetBytes()),
            HexToken h => PdfTextString.Decode(h.Bytes),
            NameToken n => n.Data,
            NumericToken n => n.HasDecimalPlaces
                ? n.Double.ToString(CultureInfo.InvariantCulture)
                : n.Long.ToString(CultureInfo.InvariantCulture),
            BooleanToken b => b.Data ? "true" : "false",
            _ => null
        };
    }

    /// <summary>
    /// The document-level metadata stream verbatim, or <c>null</c> when there
    /// is none, it cannot be decoded, or it does not begin like XML.
    /// </summary>
    private static byte[]? ReadXmp(PdfDocument document)
    {
        try
        {
            if (!document.TryGetXmpMetadata(out var metadata) || metadata is null)
                return null;

            // The check below only inspects the first meaningful bytes; the stream is returned
            // whole.
            var bytes = metadata.GetXmlBytes().ToArray();
            return LooksLikeXml(bytes) ? bytes : null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A /Metadata stream whose filter chain PdfPig cannot decode.
            return null;
        }
    }

    /// <summary>
    /// A UTF-16 byte-order mark followed by content, or (after an optional
    /// UTF-8 byte-order mark and white space) a first byte of <c>&lt;</c>.
    /// </summary>
    private static bool LooksLikeXml(ReadOnlySpan<byte> bytes)
    {
        ReadOnlySpan<byte> utf8Bom = [0xEF, 0xBB, 0xBF];
        ReadOnlySpan<byte> utf16BigEndianBom = [0xFE, 0xFF];
        ReadOnlySpan<byte> utf16LittleEndianBom = [0xFF, 0xFE];

        // Example: EF BB BF, then spaces, then '<' passes; FE FF followed by any byte passes
        // without examining content; FF FE alone fails because nothing follows the mark.
        if (bytes.StartsWith(utf8Bom))
            bytes = bytes[3..];
        else if (bytes.StartsWith(utf16BigEndianBom) || bytes.StartsWith(utf16LittleEndianBom))
            return bytes.Length > 2;

        foreach (var b in bytes)
        {
            // Only tab, line feed, carriage return and space are skipped; the first other byte
            // decides the result.
            if (b is 9 or 10 or 13 or 32) continue;
            return b == (byte)'<';
        }

        // Empty or all-whitespace input does not count as XML.
        return false;
    }

    // ------------------------------------------------------ PDFium fallback

    /// <summary>
    /// PDFium's view of the same eight keys, opened a second transient time;
    /// only reached when PdfPig produced nothing.
    /// </summary>
    private static Dictionary<string, string> ReadStandardKeys(string fullPath, string password)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        // PDFium calls are serialised through this scope; the load, every meta-text read and the
        // close all happen inside it, as GetMetaTextLocked requires.
        using (PdfiumLibrary.Enter())
        {
            nint document;
            try
            {
                // Reopens the file through PdfSourceCatalog with the same password given to
                // PdfPig.
                document = PdfSourceCatalog.LoadDocumentLocked(fullPath, password);
            }
            catch (PdfOpenException)
            {
                // A failed fallback is absence, the same as one that found
                // nothing.
                return result;
            }

            try
            {
                foreach (var key in StandardKeys)
                {
                    var value = GetMetaTextLocked(document, key);
                    // Null (key missing) and empty values are both left out, so the result holds
                    // only keys with text.
                    if (value is { Length: > 0 })
                        result[key] = value;
                }
            }
            finally
            {
                // Closed in finally so a throwing read does not leave the document open, and still
                // inside the library lock.
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }

        return result;
    }

    /// <summary>
    /// One key's value as text, through the standard size-first sequence.
    /// <c>null</c> when the document does not hold the key; empty when it
    /// holds it with no text or the reported size is too large. Must be
    /// called under <see cref="PdfiumLibrary.Enter()"/>.
    /// </summary>
    internal static unsafe string? GetMetaTextLocked(nint document, string key)
    {
        // The first call, with no buffer and size 0, returns the bytes the value needs, including
        // its two-byte UTF-16 terminator.
        var needed = PdfiumNative.FPDF_GetMetaText(document, key, null, new CULong(0u)).Value;
        if (needed == 0) return null;

        // <= 2: only the terminator. > int.MaxValue: too large for a buffer.
        if (needed <= 2 || needed > int.MaxValue) return "";

        // Example: needed = 12 bytes gives a 6-char buffer, five text characters plus the
        // terminator; the second call fills it.
        var buffer = new char[(int)(needed / 2)];
        fixed (char* bytes = buffer)
            PdfiumNative.FPDF_GetMetaText(document, key, bytes, new CULong(needed));

        return new string(buffer, 0, buffer.Length - 1);   // drop the terminator
    }

    // ---- errors ----------------------------------------------------------

    private static PdfOpenException NotFound(string fullPath)
        => new(fullPath, PdfOpenError.FileNotFound, $"The file '{fullPath}' was not found.");
}
