/*
 * Decides where a sample's processor figures come from: every processor when the reading holds one
 * counter per processor of the layout (and no more than the panel shows), the machine's total when
 * only that can be read, and nothing when machine sampling is off or nothing can be read. Without
 * an earlier reading to measure against, readable counters are still measuring.
 */
namespace SelsaRel.App.Services.Monitoring
{
    internal sealed partial class MonitorSampler
    {
        /// <summary>
        /// The source of this sample's figures; <paramref name="previous"/> is null when the sample is lost,
        /// so no interval can be measured.
        /// </summary>
        private ProcessorSource SourceOf(ProcessorLayout layout, ProcessorTimesReading times, ProcessorTimesReading? previous)
        {
            if (!_options.MachineSampling)
            {
                return ProcessorSource.Off;
            }

            var perProcessor = times.PerProcessor is { Count: > 0 } now
                && now.Count == layout.LogicalProcessors
                && layout.LogicalProcessors <= ExportMonitorOptions.MaxProcessorsShown;
            if (!perProcessor && CpuMath.TotalOf(times) is null)
            {
                return ProcessorSource.Off;
            }

            if (previous is null)
            {
                return ProcessorSource.Measuring;
            }

            if (perProcessor && previous.PerProcessor?.Count == times.PerProcessor!.Count)
            {
                return ProcessorSource.PerProcessor;
            }

            return CpuMath.TotalOf(previous) is null ? ProcessorSource.Measuring : ProcessorSource.Aggregate;
        }
    }
}
