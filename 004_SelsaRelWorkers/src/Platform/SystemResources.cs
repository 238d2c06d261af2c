/*
 * Reads the machine's cores and free memory for sizing the pool. On Linux the physical cores are
 * the distinct (package, core) pairs under /sys/devices/system/cpu, the efficiency cores are the
 * CPUs the hybrid cpu_atom PMU lists, and the available memory is MemAvailable from /proc/meminfo.
 * On Windows the cores and their efficiency classes come from GetLogicalProcessorInformationEx and
 * the memory from GlobalMemoryStatusEx. What can't be read falls back to the logical processor
 * count, or to 0 for unknown memory.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SelsaRel.Workers.Platform;

/// <summary>The machine's CPU layout and free memory.</summary>
internal static partial class SystemResources
{
    /// <summary>The cores this process may use, split into performance and efficiency cores on hybrid CPUs.</summary>
    public static CpuTopology DetectCpuTopology()
    {
        var logical = Environment.ProcessorCount;
        var (physical, performance, efficiency) = OperatingSystem.IsWindows() ? ReadWindowsCores()
            : OperatingSystem.IsLinux() ? ReadLinuxCores()
            : (0, 0, 0);
        // A process limited to fewer CPUs than the machine has can't use more cores than those.
        physical = physical > 0 ? Math.Min(physical, logical) : logical;
        return performance > 0 && efficiency > 0 && performance + efficiency == physical
            ? new CpuTopology(logical, physical, performance, efficiency)
            : new CpuTopology(logical, physical, 0, 0);
    }

    /// <summary>Physical memory free for new work, in bytes; 0 when unknown.</summary>
    public static long AvailablePhysicalMemoryBytes()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                return GlobalMemoryStatusEx(ref status) ? (long)status.AvailablePhysical : 0;
            }
            if (OperatingSystem.IsLinux())
            {
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                    {
                        return long.Parse(line["MemAvailable:".Length..].Replace("kB", "").Trim(),
                            CultureInfo.InvariantCulture) * 1024;
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or FormatException)
        {
        }
        return 0;
    }

    private static (int Physical, int Performance, int Efficiency) ReadLinuxCores()
    {
        try
        {
            var cores = new HashSet<(string Package, string Core)>();
            foreach (var cpu in Directory.EnumerateDirectories("/sys/devices/system/cpu", "cpu*"))
            {
                var topology = Path.Combine(cpu, "topology");
                if (File.Exists(Path.Combine(topology, "core_id")))
                {
                    cores.Add((File.ReadAllText(Path.Combine(topology, "physical_package_id")).Trim(),
                        File.ReadAllText(Path.Combine(topology, "core_id")).Trim()));
                }
            }
            // Efficiency cores run one thread each, so their CPU count is their core count.
            const string atoms = "/sys/devices/cpu_atom/cpus";
            var efficiency = File.Exists(atoms) ? CountCpuList(File.ReadAllText(atoms)) : 0;
            return (cores.Count, efficiency > 0 ? cores.Count - efficiency : 0, efficiency);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or FormatException)
        {
            return (0, 0, 0);
        }
    }

    /// <summary>"0-7,16-19" counts 12.</summary>
    private static int CountCpuList(string list)
    {
        var count = 0;
        foreach (var range in list.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var dash = range.IndexOf('-');
            count += dash < 0
                ? 1
                : int.Parse(range[(dash + 1)..], CultureInfo.InvariantCulture)
                    - int.Parse(range[..dash], CultureInfo.InvariantCulture) + 1;
        }
        return count;
    }

    [SupportedOSPlatform("windows")]
    private static unsafe (int Physical, int Performance, int Efficiency) ReadWindowsCores()
    {
        const int RelationProcessorCore = 0;
        uint length = 0;
        GetLogicalProcessorInformationEx(RelationProcessorCore, null, ref length);
        if (length == 0)
        {
            return (0, 0, 0);
        }
        var buffer = new byte[length];
        fixed (byte* start = buffer)
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, start, ref length))
            {
                return (0, 0, 0);
            }
            // Each record: Relationship (4 bytes), Size (4), then PROCESSOR_RELATIONSHIP's Flags
            // (1) and EfficiencyClass (1). The highest class marks the performance cores.
            List<byte> classes = [];
            for (uint offset = 0; offset < length; offset += *(uint*)(start + offset + 4))
            {
                classes.Add(start[offset + 9]);
            }
            var top = classes.Max();
            var performance = top > 0 ? classes.Count(value => value == top) : 0;
            return (classes.Count, performance, top > 0 ? classes.Count - performance : 0);
        }
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    [SupportedOSPlatform("windows")]
    private static unsafe partial bool GetLogicalProcessorInformationEx(int relationship, byte* buffer, ref uint length);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    [SupportedOSPlatform("windows")]
    private static partial bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>The MEMORYSTATUSEX structure.</summary>
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}
