namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// The counters the operating system keeps for the machine and for this process, which the
/// <see cref="MonitorSampler"/> reads once per sample. A reading may throw; the sampler turns a
/// failure into an unknown figure.
/// </summary>
public interface IMachineCounters
{
    /// <summary>Every logical processor and the core it belongs to.</summary>
    ProcessorLayout ReadLayout();

    /// <summary>The cumulative processor times, per processor and for the whole machine, each null where unknown.</summary>
    ProcessorTimesReading ReadProcessorTimes();

    /// <summary>This process's processor time, private memory and bytes written so far.</summary>
    ProcessCounters ReadOwnProcess();

    /// <summary>The machine's physical memory.</summary>
    MemoryStatus ReadMemory();
}
