/*
 * One imported PDF: the project's id for it, its path, its page count and the length and write
 * time it had when imported, plus an optional custodian.
 */
using System.Text.Json.Serialization;

namespace SelsaRel.Core.Model;

/// <summary>A source PDF of the project.</summary>
public sealed class SourceFile
{
    public int Id { get; set; }
    public string Path { get; set; } = "";
    public int PageCount { get; set; }
    public long FileLength { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public string? Custodian { get; set; }

    /// <summary>The file name without its folder.</summary>
    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);
}
