namespace SelsaRel.Core.Export;

/// <summary>
/// Reads text from a PDF page's original digital text layer.
/// </summary>
public interface ITextExtractor
{
    /// <summary>
    /// Returns the text of one page of a source document. Not guaranteed to be
    /// thread-safe; callers that fan extraction out over several physical
    /// documents at once respect <see cref="MaxParallelism"/>.
    /// </summary>
    string ExtractPageText(int sourceId, string sourcePath, int sourcePageIndex);

    /// <summary>
    /// How many physical source documents the extractor can read at once. The
    /// default is one.
    /// </summary>
    public int MaxParallelism => 1;
}
