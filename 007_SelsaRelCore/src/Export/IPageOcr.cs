using System.Threading;

namespace SelsaRel.Core.Export;

/// <summary>
/// Recognizes the text of one page at a time for an export. Implementations may be called from
/// several threads at once, up to <see cref="MaxParallelism"/>.
/// </summary>
public interface IPageOcr
{
    /// <summary>How many pages the engine can recognize at once.</summary>
    int MaxParallelism { get; }

    /// <summary>The engine and settings in a few words, for the export log.</summary>
    string Describe(OcrSettings settings);

    /// <summary>What in <paramref name="settings"/> the engine can't work with (e.g. a missing language), or null.</summary>
    string? CheckSettings(OcrSettings settings);

    /// <summary>The page's text and confidence; a page the engine can't read comes back failed rather than throwing.</summary>
    OcrPageResult Recognize(OcrPageRequest request, OcrSettings settings, CancellationToken cancellationToken);
}
