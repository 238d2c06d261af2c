/*
 * Decides whether the text step's per-page costs are known for a piece of work: every part with
 * pages in it needs a cost, while a part of half a page or less needs none.
 */
namespace SelsaRel.App.Services;

public sealed partial class EtaEstimator
{
    /// <summary>
    /// True when <paramref name="costs"/> prices every part of <paramref name="work"/> that holds more
    /// than half a page: text pages by the page mean, OCR pages by the OCR mean, cached pages by the
    /// cached mean.
    /// </summary>
    private static bool Known((double? PageMean, double? OcrMean, double? CachedMean) costs, WorkVector work) =>
        (work.A <= .5 || costs.PageMean is not null)
        && (work.B <= .5 || costs.OcrMean is not null)
        && (work.C <= .5 || costs.CachedMean is not null);
}
