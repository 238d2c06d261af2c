using System.Text.Json.Serialization;

namespace SelsaRel.Core.Export;

/// <summary>
/// The distinct metadata read from one source file (ADR 0012). Null inside
/// <see cref="Info"/> means absent.
/// </summary>
/// <param name="Info">Info-dictionary fields (Title, Author, ... and custom keys).</param>
/// <param name="Xmp">Embedded XMP stream bytes, or <see langword="null"/>.</param>
/// <param name="FileCreatedUtc">Filesystem creation time, UTC.</param>
/// <param name="FileModifiedUtc">Filesystem modification time, UTC.</param>
/// <param name="FileLength">File size in bytes.</param>
/// <param name="Md5">MD5 of the file contents as lowercase hex, or <see langword="null"/>.</param>
/// <param name="Sha1">SHA-1 of the file contents as lowercase hex, or <see langword="null"/>.</param>
public sealed record SourceMetadata(
    IReadOnlyDictionary<string, string?> Info,
    byte[]? Xmp,
    DateTime? FileCreatedUtc,
    DateTime? FileModifiedUtc,
    long FileLength,
    string? Md5,
    string? Sha1)
{
    /// <summary>
    /// The "nothing retained" value: an empty <see cref="Info"/>, null XMP,
    /// no file dates, zero length and no hashes.
    /// </summary>
    public static SourceMetadata Empty { get; } = new(
        new Dictionary<string, string?>(StringComparer.Ordinal),
        Xmp: null,
        FileCreatedUtc: null,
        FileModifiedUtc: null,
        FileLength: 0,
        Md5: null,
        Sha1: null);

    /// <summary>
    /// The reader's failure reason for this file, or null when every read
    /// succeeded. Not serialized.
    /// </summary>
    [JsonIgnore]
    public string? ReadFailure { get; init; }
}
