/*
 * Drives the export monitor from a fake IMachineCounters. MonitorSampler turns two successive
 * readings of per-processor times into busy shares, MeterLayout picks a display mode and grid, and
 * MonitorText puts the result into words. A separate test runs ExportMonitor on its own thread at
 * a 50 ms interval and waits for two Sampled events between Start and Stop.
 */
using SelsaRel.App.Services.Monitoring;

namespace SelsaRel.Tests.App;

/// <summary>The export window's processor monitor, from the machine's counters to the panel's words and grid.</summary>
public sealed class MonitorTests
{
    /// <summary>Two processors whose counters a test moves on.</summary>
    private sealed class Counters : IMachineCounters
    {
        /// <summary>
        /// ReadProcessorTimes hands out a copy, so each reading is a snapshot of this array at the
        /// moment it is read.
        /// </summary>
        public ProcessorTimes[] Times = [default, default];

        public ProcessorLayout ReadLayout() => ProcessorLayout.Plain(2, cpuName: "Test CPU");
        public ProcessorTimesReading ReadProcessorTimes() => new(Times.ToArray(), null);
        public ProcessCounters ReadOwnProcess() => default;
        /// <summary>
        /// 8 GiB in total and 2 GiB available, which the sampler reports as a free share of 2 / 8 =
        /// 0.25.
        /// </summary>
        public MemoryStatus ReadMemory() => new(8L << 30, 2L << 30, 75);
    }

    [Fact]
    public void TheSamplerMeasuresFromItsSecondSampleAndThePanelDescribesIt()
    {
        var now = TimeSpan.Zero;
        var counters = new Counters();
        // The clock is a lambda over now, so the test decides how much time passes between
        // samples.
        var sampler = new MonitorSampler(counters, new ExportMonitorContext(), new ExportMonitorOptions(), () => now);

        // The first sample has no earlier reading to subtract from, so it can only report
        // Measuring with no meter.
        var first = sampler.Take(start: true);
        Assert.Equal(ProcessorSource.Measuring, first.Source);
        Assert.Equal(MeterMode.None, MeterLayout.ModeOf(first));
        Assert.Equal("CPU: 2 logical processors, measuring…", MonitorText.CoreMeterName(first));

        // Over one second processor 0 idles a quarter of it and processor 1 all of it.
        now = TimeSpan.FromSeconds(1);
        var second = TimeSpan.FromSeconds(1);
        // Processor 0 moves on by a quarter second in its first field and a full second in its
        // second, giving busy 1 − 0.25 / 1 = 0.75; processor 1 moves a full second in both, giving
        // 0.
        counters.Times = [new(second / 4, second, TimeSpan.Zero), new(second, second, TimeSpan.Zero)];
        var sample = sampler.Take(start: false);

        Assert.Equal(ProcessorSource.PerProcessor, sample.Source);
        Assert.Equal([0.75, 0.0], sample.Busy);
        // The average is (0.75 + 0.0) / 2 = 0.375, which the panel text shows rounded to 38.
        Assert.Equal(0.375, sample.AverageBusy);
        Assert.Equal(0.25, sample.Memory.Machine.FreeShare);
        Assert.Equal(MeterMode.PerProcessor, MeterLayout.ModeOf(sample));
        Assert.StartsWith("CPU: 2 logical processors, average 38", MonitorText.CoreMeterName(sample));
        Assert.Equal("2 logical processors", MonitorText.CoreCount(sample.Layout));
    }

    [Fact]
    public void TheMonitorSamplesOnItsOwnThreadFromStartToStop()
    {
        // The short interval keeps the wait for two samples brief.
        using var monitor = ExportMonitor.Create(new ExportMonitorContext
        {
            Counters = new Counters(),
            Options = new ExportMonitorOptions { Interval = TimeSpan.FromMilliseconds(50) },
        });
        using var twoSamples = new CountdownEvent(2);
        // Sampled can fire again after the countdown reaches zero, and signalling a CountdownEvent
        // that is already set throws, hence the check.
        monitor.Sampled += (_, _) =>
        {
            if (!twoSamples.IsSet)
            {
                twoSamples.Signal();
            }
        };

        Assert.False(monitor.IsRunning);
        monitor.Start();
        Assert.True(twoSamples.Wait(TimeSpan.FromSeconds(10)));
        monitor.Stop();

        Assert.False(monitor.IsRunning);
        // Sequence counts the samples taken, so at least two have been taken by the time Stop
        // returns.
        Assert.True(monitor.Latest!.Sequence >= 2);
    }

    [Fact]
    public void TheGridIsNearSquareWithEqualWholePixelCells()
    {
        // Eight processors at scale 1.5 give a near-square grid of 2 rows by 4 columns, and all
        // cells share one size whose width times 1.5 is a whole number of pixels.
        var plan = MeterLayout.Plan(ProcessorLayout.Plain(8), MeterMode.PerProcessor, scale: 1.5);

        Assert.Equal((2, 4), (plan.Rows, plan.Columns));
        Assert.Equal(8, plan.Cells.Count);
        Assert.Single(plan.Cells.Select(cell => (cell.Outer.Width, cell.Outer.Height)).Distinct());
        Assert.All(plan.Cells, cell => Assert.Equal(0, cell.Outer.Width * 1.5 % 1, 6));
        // Nine fills a 3 by 3 grid exactly; seven takes 2 by 4 rather than 3 by 3.
        Assert.Equal((3, 3), MeterLayout.GridShape(9));
        Assert.Equal((2, 4), MeterLayout.GridShape(7));
    }
}
