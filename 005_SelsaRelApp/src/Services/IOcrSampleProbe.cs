/*
 * What the OCR forecast asks of the worker pool about a sampled page, and what its estimate rests
 * on.
 */
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>Checks sampled pages for the OCR forecast: their text layer, and whether their OCR is cached.</summary>
public interface IOcrSampleProbe
{
    /// <summary>How many pages may be checked at once.</summary>
    int MaxParallelism { get; }

    /// <summary>The characters in a source page's own text layer.</summary>
    Task<int> CountTextLayerCharsAsync(int sourceId, string sourcePath, int sourcePageIndex, CancellationToken cancellationToken);

    /// <summary>Whether the page's words under these settings are already in the OCR cache.</summary>
    bool IsOcrCached(OcrPageRequest request, OcrSettings settings);
}

/// <summary>What an <see cref="OcrForecast"/>'s total rests on.</summary>
public enum OcrForecastBasis
{
    /// <summary>No page is OCR'd: text comes from the text layer alone, or there are no pages.</summary>
    NoOcr,

    /// <summary>Every page has been checked: the count is definite.</summary>
    Known,

    /// <summary>The unchecked pages are projected from a random sample.</summary>
    Sample,

    /// <summary>Some pages are unchecked and nothing has been sampled: only a lower bound is known.</summary>
    Incomplete,
}
