using SelsaRel.App.Services;
using SelsaRel.Core.Export;

namespace SelsaRel.Tests.App;

/// <summary>The plain-text report the export window's copy button puts on the clipboard.</summary>
public sealed class ExportDetailsTextTests
{
    [Fact]
    public void TheReportNamesVersionModeStateStepsAndWorkers()
    {
        var plan = new ExportRailPlan(ReadsSources: false, WritesText: false, MayOcr: false);
        var snapshot = new ExportTelemetrySnapshot
        {
            Step = ExportStep.Pdfs,
            Pages = 400,
            PdfPagesWritten = 120,
            Steps = [new ExportStepTiming(ExportStep.Check, TimeSpan.Zero, TimeSpan.FromSeconds(1)), new ExportStepTiming(ExportStep.Pdfs, TimeSpan.FromSeconds(1), null)],
        };
        var text = ExportDetailsText.Build(new ExportDetailsInput
        {
            Version = "1.4.2",
            CopiedAt = new DateTime(2026, 3, 1, 9, 30, 0),
            Mode = "Full speed · 4 workers",
            State = "Running · Writing PDFs",
            Steps = ExportStepRail.Build(plan, snapshot),
            Workers = [new ExportWorkerRow(0, "W1", "PDF", false, "a.pdf · 40 pp", "12 s", false)],
        }, System.Globalization.CultureInfo.InvariantCulture);

        var lines = text.Split(Environment.NewLine);
        Assert.Contains("Version     1.4.2", lines);
        Assert.Contains("Copied      2026-03-01 09:30:00", lines);
        Assert.Contains("Mode        Full speed · 4 workers", lines);
        Assert.Contains("State       Running · Writing PDFs", lines);
        Assert.Contains("  Checks      done 1 s", lines);
        Assert.Contains("  PDFs        running 120 / 400", lines);
        Assert.Contains("  Load files  not started", lines);
        Assert.Contains("  W1  PDF  a.pdf · 40 pp · 12 s", lines);
        Assert.Contains("CPU         not measured", lines);
    }
}
