/*
 * Maps user-supplied encoding names to three encodings, normalising aliases through Canonical. It
 * also checks whether text fits the limited Windows-1252 set before anything is written.
 */
using System.Text;

namespace SelsaRel.Core.Export;

/// <summary>
/// The text encodings a load file may be written in, resolved by name (case-insensitively).
///
/// Windows-1252 is not built into .NET; the code-pages encoding provider is registered once so
/// that it can be looked up.
/// </summary>
internal static class ExportEncodings
{
    /// <summary>
    /// Runs before any member is used, so the provider is in place before Windows1252 first asks
    /// for code page 1252.
    /// </summary>
    static ExportEncodings()
        => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Windows-1252 with an exception fallback, rather than the provider's default which would
    /// substitute '?' for any character it cannot represent — so <see cref="FirstUnencodable"/>
    /// can find such characters.
    /// </summary>
    private static Encoding Windows1252
        => field ??= Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    public const string Supported = "utf-8, utf-16 or windows-1252";

    /// <summary>
    /// A null name is accepted and reported as unknown.
    /// </summary>
    public static bool IsKnown(string? name) => Canonical(name) is not null;

    /// <summary>
    /// byteOrderMark decides whether the encoding emits a preamble, and UTF-16 is always
    /// little-endian. Windows-1252 returns the shared exception-fallback instance, so writing an
    /// unrepresentable character through it throws instead of substituting.
    /// </summary>
    public static Encoding Get(string name, bool byteOrderMark) => Canonical(name) switch
    {
        "utf-8" => new UTF8Encoding(byteOrderMark),
        "utf-16" => new UnicodeEncoding(bigEndian: false, byteOrderMark),
        "windows-1252" => Windows1252,
        _ => throw new ArgumentException($"Unknown encoding '{name}'. Use {Supported}.", nameof(name))
    };

    /// <summary>The canonical name of the encoding, or null when it is not known.</summary>
    public static string? CanonicalName(string name)
        => Canonical(name);

    /// <summary>True for encodings that are not Unicode — text in any other script is not representable.</summary>
    public static bool IsLimited(string name) => Canonical(name) is "windows-1252";

    /// <summary>
    /// The first character (or surrogate pair) in <paramref name="text"/> that cannot be written in
    /// the encoding, or null when it can all be written.
    /// </summary>
    public static string? FirstUnencodable(string name, string text)
    {
        // ASCII is a subset of Windows-1252, so pure-ASCII text skips the encoder; the Unicode
        // encodings can represent everything.
        if (!IsLimited(name) || Ascii.IsValid(text)) return null;

        try
        {
            // Counting bytes is enough to trip the exception fallback at the first character that
            // does not map.
            Windows1252.GetByteCount(text);
            return null;
        }
        catch (EncoderFallbackException ex)
        {
            // A nonzero high surrogate means the failure was on a supplementary-plane character,
            // which is returned as its two-char pair.
            return ex.CharUnknownHigh == 0
                ? ex.CharUnknown.ToString()
                : new string([ex.CharUnknownHigh, ex.CharUnknownLow]);
        }
    }

    /// <summary>
    /// Trims and lowercases invariantly, so " UTF8 " and "Utf-8" both become "utf-8"; null or
    /// unlisted names give null.
    /// </summary>
    private static string? Canonical(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "utf-8" or "utf8" => "utf-8",
        "utf-16" or "utf-16le" or "unicode" => "utf-16",
        "1252" or "cp1252" or "windows-1252" => "windows-1252",
        _ => null
    };
}
