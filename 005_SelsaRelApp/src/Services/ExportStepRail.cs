/*
 * Lays out the export page's step rail: one segment per step the run plans, in order, each not
 * started, running with its tally, or done with its time. The steps follow the telemetry's own
 * lists: the production steps less the ones the plan skips, or the split-name steps for the plan's
 * outputs.
 */
using System.Globalization;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>One step on the rail: its name, where it stands, and its tally or time.</summary>
/// <param name="Step">The step.</param>
/// <param name="Label">The step's short name.</param>
/// <param name="State">Not started, running or done.</param>
/// <param name="Detail">"120 / 480" while running, the time it took once done; empty otherwise.</param>
public sealed record ExportRailSegment(ExportStep Step, string Label, ExportStepState State, string Detail);

/// <summary>The export page's step rail.</summary>
public static class ExportStepRail
{
    /// <summary>The rail for <paramref name="plan"/>; every step not started while <paramref name="snapshot"/> is null.</summary>
    public static IReadOnlyList<ExportRailSegment> Build(ExportRailPlan plan, ExportTelemetrySnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var steps = plan.IsSplitName
            ? ExportTelemetry.SplitNameSteps(plan.ReadsSources, plan.WritesPdfs, plan.WritesText, plan.Combines, plan.WritesPortfolio)
            : ExportTelemetry.ProductionSteps.Where(step => step switch
            {
                ExportStep.Sources => plan.ReadsSources,
                ExportStep.Text => plan.WritesText,
                _ => true,
            }).ToList();
        var mayOcr = snapshot?.TextMayOcr ?? plan.MayOcr;
        return steps.Select(step => Segment(step, Label(step, mayOcr), snapshot)).ToList();
    }

    /// <summary>The step's short name; the text step names OCR when it may run.</summary>
    public static string Label(ExportStep step, bool textMayOcr) => step switch
    {
        ExportStep.Check => "Checks",
        ExportStep.Sources => "Metadata",
        ExportStep.Pdfs => "PDFs",
        ExportStep.Text => textMayOcr ? "Text + OCR" : "Text",
        ExportStep.LoadFiles => "Load files",
        ExportStep.Combine => "Combined PDF",
        ExportStep.Portfolio => "Portfolio",
        _ => "Finishing",
    };

    private static ExportRailSegment Segment(ExportStep step, string label, ExportTelemetrySnapshot? snapshot)
    {
        if (snapshot?.Timing(step) is not { Started: not null } timing)
        {
            return new ExportRailSegment(step, label, ExportStepState.NotStarted, "");
        }

        if (timing.Duration is { } duration)
        {
            return new ExportRailSegment(step, label, ExportStepState.Done, EtaText.Elapsed(duration));
        }

        // A step without a tally, such as the checks, runs without one.
        var (done, estimate) = snapshot.Progress(step);
        var detail = estimate > 0
            ? Math.Min(done, estimate).ToString("N0", CultureInfo.CurrentCulture) + " / " + estimate.ToString("N0", CultureInfo.CurrentCulture)
            : "";
        return new ExportRailSegment(step, label, ExportStepState.Running, detail);
    }
}
