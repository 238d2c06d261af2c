/*
 * Captures the export choices that decide which job timings an ETA must account for. For reads the
 * text-export flag and the OCR text source from a project snapshot and clamps the worker count.
 * MayOcr combines these two settings, so OCR time counts only when text is written from a source
 * other than the embedded one.
 */
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>Describes optional export work that affects ETA planning.</summary>
/// <param name="WritesText">Whether the job writes text-layer sidecars.</param>
/// <param name="TextSource">Selected text source.</param>
/// <param name="Workers">Configured worker count.</param>
public sealed record EtaPlan(
    bool WritesText,
    TextSource TextSource,
    int Workers)
{
    /// <summary>Gets the per-job timeout ceiling.</summary>
    public TimeSpan JobTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Gets whether text export may run OCR.</summary>
    public bool MayOcr => WritesText && TextSource != TextSource.TextLayerOnly;

    /// <summary>Derives an ETA plan from a frozen editing snapshot.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="snapshot"/> is null.</exception>
    public static EtaPlan For(ProjectSnapshot snapshot, int workers)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var export = snapshot.Project.Export;
        return new EtaPlan(
            export.ExportText,
            (export.Ocr ?? new()).Source,
            Math.Max(0, workers));
    }
}
