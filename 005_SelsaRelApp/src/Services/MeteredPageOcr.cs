/*
 * Counts the outcomes of OCR calls made through a wrapping recogniser. MeteredPageOcr forwards
 * every member to the inner IPageOcr unchanged and passes each Recognize result to the OcrMeter.
 * The meter's counters are ints updated with Interlocked and read with Volatile.Read, so export
 * workers can count while another thread reads.
 */
using System;
using System.Threading;

using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>
///   Counts what an OCR pass did, so the progress window can report what it took rather than
///   what it estimated.
/// </summary>
public sealed class OcrMeter
{
    private int _recognized;
    private int _fromCache;
    private int _failed;

    /// <summary>Pages whose text was asked of the engine, whether or not it could answer.</summary>
    public int Recognized => Volatile.Read(ref _recognized);

    /// <summary>The answers that came from the per-file cache rather than from the engine.</summary>
    public int FromCache => Volatile.Read(ref _fromCache);

    /// <summary>Recognitions that failed.</summary>
    public int Failed => Volatile.Read(ref _failed);

    /// <summary>
    /// Each counter is zeroed by its own exchange.
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _recognized, 0);
        Interlocked.Exchange(ref _fromCache, 0);
        Interlocked.Exchange(ref _failed, 0);
    }

    /// <summary>
    /// Every result counts as recognised, while the cache and failure counts are raised
    /// independently, so a cached failure raises both. Example: one fresh success, one cache hit
    /// and one failure give Recognized 3, FromCache 1, Failed 1.
    /// </summary>
    internal void Count(OcrPageResult result)
    {
        Interlocked.Increment(ref _recognized);

        if (result.FromCache)
        {
            Interlocked.Increment(ref _fromCache);
        }

        if (result.Failed)
        {
            Interlocked.Increment(ref _failed);
        }
    }
}

/// <summary>
///   A recogniser that counts into an <see cref="OcrMeter"/>. The export orchestrator callbacks
///   run on the export's own workers, so the meter is an interlocked counter rather than the
///   progress window's, which may only be touched from its dispatcher.
/// </summary>
public sealed class MeteredPageOcr : IPageOcr
{
    private readonly IPageOcr _inner;
    private readonly OcrMeter _meter;

    public MeteredPageOcr(IPageOcr inner, OcrMeter meter)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _meter = meter ?? throw new ArgumentNullException(nameof(meter));
    }

    public int MaxParallelism => _inner.MaxParallelism;

    public string Describe(OcrSettings settings) => _inner.Describe(settings);

    public string CheckSettings(OcrSettings settings) => _inner.CheckSettings(settings);

    public OcrPageResult Recognize(OcrPageRequest request, OcrSettings settings, CancellationToken cancellationToken)
    {
        // If the inner recogniser throws, the exception propagates before Count, so that call is
        // not counted at all.
        OcrPageResult result = _inner.Recognize(request, settings, cancellationToken);
        _meter.Count(result);
        return result;
    }
}
