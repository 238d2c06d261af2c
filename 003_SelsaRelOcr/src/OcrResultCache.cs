/*
 * Stores and loads OCR page text as files under one folder, each addressed by a SHA-256 hex digest
 * of an OcrCacheKey. ComputeHash produces that digest, and EntryPath files the entry under a
 * subfolder named by the digest's first two characters. Store serialises the text and confidence
 * into an ASCII header plus a UTF-8 body and writes it through a temporary file. TryGet reads the
 * whole file and passes it to TryParse, which accepts it only if the magic, format, confidence
 * range, body length and truncated body hash all match. I/O and access failures become a miss or a
 * skipped store rather than an exception.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelsaRel.Ocr;

/// <summary>
/// Content-addressed storage for OCR output.
///
/// <para>
/// Every entry carries an explicit length and a hash of its own body, and anything
/// that does not verify is a miss.
/// </para>
/// </summary>
internal sealed class OcrResultCache
{
    /// <summary>The on-disk layout. Part of the address, so it is bumpable.</summary>
    internal const int FormatVersion = 1;

    /// <summary>
    /// First header field; TryParse rejects any entry whose first field is not exactly this string.
    /// </summary>
    private const string Magic = "SelsaRel-OCR";

    private readonly string _folder;

    public OcrResultCache(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // Resolved once, so every EntryPath is absolute and a later change of current directory
        // does not move the cache.
        _folder = Path.GetFullPath(folder);
    }

    public static string ComputeHash(in OcrCacheKey key)
    {
        // Paths are compared case-insensitively on Windows; on Unix two files
        // differing only by case are two files.
        var path = OperatingSystem.IsWindows() ? key.SourcePath.ToUpperInvariant() : key.SourcePath;

        string[] parts =
        [
            // The format version is an address component, not just a body check.
            "format=" + FormatVersion.ToString(CultureInfo.InvariantCulture),
            "path=" + path,
            "length=" + key.SourceLength.ToString(CultureInfo.InvariantCulture),
            "written=" + key.SourceLastWriteTicks.ToString(CultureInfo.InvariantCulture),
            "page=" + key.PageIndex.ToString(CultureInfo.InvariantCulture),
            "turns=" + key.QuarterTurns.ToString(CultureInfo.InvariantCulture),
            "languages=" + key.Languages,
            "dpi=" + key.Dpi.ToString(CultureInfo.InvariantCulture),
            "engine=" + key.EngineVersion,
            "models=" + key.ModelFingerprint
        ];

        // Each field carries its own label and sits on its own line, so the same key always
        // produces the same text and therefore the same digest.
        var text = string.Join('\n', parts);
        // Yields 64 lowercase hex characters; the first two name the subfolder and the whole
        // digest names the file.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>The file an entry lives in. Fanned out so one folder never holds everything.</summary>
    internal string EntryPath(string hash)
        => Path.Combine(_folder, hash[..2], hash + ".txt");

    public bool TryGet(string hash, out string text, out int confidence)
    {
        // Set first so that every false return leaves empty text and zero confidence.
        text = "";
        confidence = 0;

        byte[] bytes;
        try
        {
            using var stream = new FileStream(
                EntryPath(hash),
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1,
                FileOptions.SequentialScan);

            // Anything far past any plausible page is not a cache entry.
            const long MaxEntryBytes = 64L * 1024 * 1024;
            // Checked before allocating, so an oversized file (over 67,108,864 bytes) never
            // produces a large array and is simply a miss.
            if (stream.Length > MaxEntryBytes)
            {
                return false;
            }

            // If the file shrinks after Length was read, ReadExactly throws EndOfStreamException,
            // an IOException, so that also becomes a miss.
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        // A missing file, an access error and a file that fails verification all return false, so
        // callers cannot tell them apart.
        return TryParse(bytes, out text, out confidence);
    }

    /// <summary>
    /// Only checks that a file exists at the address; unlike TryGet it does not verify the entry,
    /// so true does not promise a successful TryGet.
    /// </summary>
    public bool Contains(string hash)
    {
        try
        {
            return File.Exists(EntryPath(hash));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes an entry via a temporary file and a rename, so a reader never sees a
    /// partially written entry under its own address.
    /// </summary>
    public void Store(string hash, string text, int confidence)
    {
        var path = EntryPath(hash);
        // The random suffix gives each concurrent writer its own temporary file beside the target,
        // so the rename stays within one directory.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temp, Serialize(text, confidence));
            // Overwrite replaces any existing entry, including one that would fail verification.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EncoderFallbackException)
        {
            // A failed store is abandoned after removing the temporary file; the next TryGet for
            // this hash is then a miss.
            TryDelete(temp);
        }
    }

    // ---------------------------------------------------------------------
    // Entry format

    // Strict UTF-8: encoding throws on a lone surrogate and decoding throws on
    // malformed bytes instead of substituting U+FFFD.
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// <c>SelsaRel-OCR &lt;format&gt; &lt;confidence 0..100&gt; &lt;body bytes&gt; &lt;body sha256/16&gt; LF &lt;body&gt;</c>.
    /// The body is UTF-8 and its length and hash are in the header; the header is
    /// all ASCII.
    /// </summary>
    internal static byte[] Serialize(string text, int confidence)
    {
        var body = StrictUtf8.GetBytes(text);
        // For example, confidence 87 and a 12-byte body give the magic, 1, 87, 12 and 16 hex
        // characters, separated by single spaces and ended by LF; invariant culture keeps the
        // numbers as plain digits.
        var header = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture,
            $"{Magic} {FormatVersion} {confidence} {body.Length} {BodyHash(body)}\n"));

        var output = new byte[header.Length + body.Length];
        header.CopyTo(output, 0);
        body.CopyTo(output, header.Length);
        return output;
    }

    internal static bool TryParse(ReadOnlySpan<byte> bytes, out string text, out int confidence)
    {
        text = "";
        confidence = 0;

        var newline = bytes.IndexOf((byte)'\n');
        // An index of -1 (no newline) or 0 (empty header) fails, as does a header longer than 200
        // bytes.
        if (newline is <= 0 or > 200)
        {
            return false;
        }

        var header = Encoding.ASCII.GetString(bytes[..newline]).Split(' ');
        var body = bytes[(newline + 1)..];

        // NumberStyles.None admits only plain digits, so signs and spaces fail; the length must
        // equal the bytes actually after the newline and the stored hash must match one recomputed
        // here, so truncation or any change to the body is a miss.
        if (header.Length != 5
            || header[0] != Magic
            || header[1] != FormatVersion.ToString(CultureInfo.InvariantCulture)
            || !int.TryParse(header[2], NumberStyles.None, CultureInfo.InvariantCulture, out var conf)
            || conf is < 0 or > 100
            || !int.TryParse(header[3], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
            || length != body.Length
            || header[4] != BodyHash(body))
        {
            return false;
        }

        try
        {
            // Bytes that pass the hash check but are not valid UTF-8 still throw here and are
            // treated as a miss.
            text = StrictUtf8.GetString(body);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        confidence = conf;
        return true;
    }

    /// <summary>
    /// Keeps the first 16 hex characters, 64 bits of the digest, as an integrity check on the body
    /// rather than an address.
    /// </summary>
    private static string BodyHash(ReadOnlySpan<byte> body)
        => Convert.ToHexStringLower(SHA256.HashData(body))[..16];

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
