/*
 * Picks the machine counters for the running operating system and supplies the fallback used
 * everywhere except Windows. The portable counters report no processor times. A sampler using them
 * therefore has no busy figures and no CPU share. It still reads this process's processor time and
 * the memory limit .NET reports.
 */
using System;

namespace SelsaRel.App.Services.Monitoring
{
    /// <summary>
    /// The counters of this computer: Windows' own on Windows, everywhere else the portable ones below.
    /// </summary>
    public static class MachineCounters
    {
        public static IMachineCounters ForThisComputer() =>
            OperatingSystem.IsWindows() ? new WindowsMachineCounters() : new PortableMachineCounters();
    }

    /// <summary>
    /// The machine counters where Windows' are not available: the layout from the processor count, no
    /// processor times, this process's own processor time and the memory .NET may use.
    /// </summary>
    internal sealed class PortableMachineCounters : IMachineCounters
    {
        public ProcessorLayout ReadLayout() => ProcessorLayout.Plain(Environment.ProcessorCount);

        public ProcessorTimesReading ReadProcessorTimes() => ProcessorTimesReading.None;

        /// <summary>This process's processor time; its memory and writes are not known here.</summary>
        public ProcessCounters ReadOwnProcess()
        {
            try
            {
                var usage = Environment.CpuUsage;
                return new ProcessCounters(usage.TotalTime, PrivateBytes: null, WriteBytes: null);
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException)
            {
                // Where Environment.CpuUsage cannot be read, the default counters are returned
                // instead of failing the sample.
                return default;
            }
        }

        /// <summary>The memory .NET may use, which honours a container's limit; the machine's total and load
        /// are not known here.</summary>
        public MemoryStatus ReadMemory()
        {
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // A figure that is not positive is reported as null rather than as zero.
            return new MemoryStatus(total > 0 ? total : null, AvailablePhysicalBytes: null, LoadPercent: null);
        }
    }
}
