using SelsaRel.App.Services;
using SelsaRel.Core.Export;

namespace SelsaRel.Tests.App;

/// <summary>The export window's time left, from snapshots of a run under way.</summary>
public sealed class EtaEstimatorTests
{
    /// <summary>Feeds one snapshot a second for <paramref name="seconds"/> seconds and returns the last reading.</summary>
    private static EtaReading Run(EtaPlan plan, int seconds, Func<int, ExportTelemetrySnapshot> at)
    {
        var now = TimeSpan.Zero;
        var estimator = new EtaEstimator(plan, () => now);
        EtaReading reading = EtaReading.NotStarted;
        for (var second = 0; second <= seconds; second++)
        {
            now = TimeSpan.FromSeconds(second);
            reading = estimator.Update(new EtaInput { Telemetry = at(second) });
        }

        return reading;
    }

    [Fact]
    public void WritingPdfsAtAStepRateEstimatesThePagesLeft()
    {
        // 10 pages a second of 1,000: after 10 s, 900 pages are 90 s away.
        var reading = Run(new EtaPlan(false, TextSource.TextLayerOnly, 4), 10,
            second => new ExportTelemetrySnapshot { Step = ExportStep.Pdfs, Pages = 1000, PdfPagesWritten = 10 * second });

        Assert.Equal(EtaState.Estimate, reading.State);
        Assert.Equal(TimeSpan.FromSeconds(90), reading.Remaining);
        Assert.Equal("About 2 min left", reading.Text);
        Assert.Equal((ExportStep.Pdfs, 100, 1000), (reading.Step, reading.StepDone, reading.StepTotal));
        Assert.False(reading.IsPartial);
    }

    [Fact]
    public void TextWithOcrButNoOcrTimingsIsALowerBound()
    {
        // 2 text-layer pages and 1 OCR'd page a second of 100; no job timings price the OCR.
        var reading = Run(new EtaPlan(true, TextSource.TextLayerWithOcrFallback, 4), 10,
            second => new ExportTelemetrySnapshot { Step = ExportStep.Text, Pages = 100, TextLayerPages = 2 * second, OcrDone = second });

        Assert.Equal(EtaState.Estimate, reading.State);
        Assert.True(reading.IsPartial);
        Assert.Equal("OCR time estimated once OCR starts", reading.PartialNote);
        // 70 pages left at 3 a second.
        Assert.InRange(reading.Remaining!.Value.TotalSeconds, 70.0 / 3 - 1, 70.0 / 3 + 1);
        Assert.StartsWith("At least ", reading.Text);
    }
}
