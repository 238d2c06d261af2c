using SelsaRel.App.Services;
using SelsaRel.Core.Export;

namespace SelsaRel.Tests.App;

/// <summary>The export window's event log.</summary>
public sealed class ExportEventLogTests
{
    [Fact]
    public void StepsAreLoggedInOrderAndPageTextIssuesShareOneLine()
    {
        var log = new ExportEventLog();
        var done = new ExportTelemetrySnapshot
        {
            Steps = [new ExportStepTiming(ExportStep.Sources, TimeSpan.Zero, TimeSpan.FromSeconds(2))],
            Sources = 3,
            SourcesRead = 3,
        };

        log.Add(new ExportEvent(TimeSpan.Zero, ExportEventKind.StepStarted, ExportStep.Sources, ""), done);
        log.Add(new ExportEvent(TimeSpan.FromSeconds(2), ExportEventKind.StepFinished, ExportStep.Sources, ""), done);
        log.Add(new ExportEvent(TimeSpan.FromSeconds(2), ExportEventKind.StepStarted, ExportStep.Pdfs, ""), done);
        log.AddIssue(new ExportIssue(TimeSpan.FromSeconds(3), ExportIssueKind.OcrFailed, "a.pdf page 1: no text", 0));
        log.AddIssue(new ExportIssue(TimeSpan.FromSeconds(30), ExportIssueKind.OcrFailed, "a.pdf page 2: no text", 1));

        Assert.Equal(
            ["0:00:00  Metadata: started", "0:00:02  Metadata: done in 2 s · 3 sources", "0:00:02  PDFs: started"],
            log.All.Take(3).Select(entry => entry.ToString()));
        var grouped = Assert.Single(log.All.Skip(3));
        Assert.True(grouped.IsIssue);
        Assert.StartsWith("OCR failed on 2 pages within a minute; the first: a.pdf page 1", grouped.Text);
        Assert.Equal(2, log.Issues.Count);
    }
}
