/*
 * The export window's one overall bar: how far the whole run is, from how far each of its steps
 * is. Each step the plan runs counts by the share of the run's time it usually takes; text grows
 * with the share of pages the forecast expects to need OCR, the slowest work there is. The bar
 * never moves back, so a step whose estimate grows doesn't make it jump.
 */
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>Turns a run's step fractions into one 0..1 progress.</summary>
/// <param name="plan">What the run writes and reads.</param>
/// <param name="ocrShare">The forecast share of pages that need OCR (0.25 for a quarter); null without a forecast.</param>
public sealed class ExportOverallProgress(ExportRailPlan plan, double? ocrShare)
{
    /// <summary>How many times as long an OCR'd page takes as a page written into a PDF.</summary>
    private const double OcrCost = 8;

    private double _shown;

    /// <summary>The overall progress as of <paramref name="snapshot"/>, never less than before.</summary>
    public double Update(ExportTelemetrySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        double total = 0, done = 0;
        foreach (var step in Enum.GetValues<ExportStep>())
        {
            double weight = Weight(step);
            if (weight <= 0 || !snapshot.Lists(step)) continue;
            total += weight;
            done += weight * snapshot.Fraction(step);
        }
        if (total > 0) _shown = Math.Max(_shown, Math.Clamp(done / total, 0, 1));
        return _shown;
    }

    private double Weight(ExportStep step) => step switch
    {
        ExportStep.Sources => plan.ReadsSources ? 1 : 0,
        ExportStep.Pdfs => plan.WritesPdfs ? 2 : 0,
        ExportStep.Text => plan.WritesText ? 1 + (plan.MayOcr ? Math.Clamp(ocrShare ?? 0, 0, 1) * OcrCost : 0) : 0,
        ExportStep.LoadFiles => 0.2,
        ExportStep.Combine => plan.Combines ? 1 : 0,
        ExportStep.Portfolio => plan.WritesPortfolio ? 0.5 : 0,
        _ => 0,
    };
}
