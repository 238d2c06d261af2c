/*
 * Builds the identity of one page's OCR result: For copies a SourceStamp's path, length and write
 * ticks and a ModelSet's languages and fingerprint, then adds the page, quarter turns, DPI and
 * engine version; OcrResultCache.ComputeHash turns this key into an entry's address.
 */
namespace SelsaRel.Ocr;

/// <summary>
/// Identity of one OCR result. Combining the source's on-disk identity with the
/// engine, models, language and DPI means that changing any of those produces a
/// different key rather than a stale hit.
/// </summary>
internal readonly record struct OcrCacheKey(
    string SourcePath,
    long SourceLength,
    long SourceLastWriteTicks,
    int PageIndex,
    int QuarterTurns,
    string Languages,
    int Dpi,
    string EngineVersion,
    string ModelFingerprint)
{
    public static OcrCacheKey For(
        SourceStamp source,
        int pageIndex,
        int quarterTurns,
        ModelSet models,
        int dpi,
        string engineVersion)
    {
        return new OcrCacheKey(
            source.FullPath, source.Length, source.LastWriteTicks,
            pageIndex, quarterTurns, models.Languages, dpi, engineVersion, models.Fingerprint);
    }
}
