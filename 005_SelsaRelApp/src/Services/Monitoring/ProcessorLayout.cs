/*
 * Holds the processor layout as plain data: one LogicalProcessor record for each processor, and a
 * ProcessorLayout that derives its counts and flags from that list. The derived properties are not
 * cached; each read scans Processors again. IsCapped requires ProcessorsAvailable to be above
 * zero, so a layout that never sets it is never reported as capped. Plain builds the fallback
 * layout in which every processor is its own unclassified core.
 */
namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// One logical processor as the OS sees it: which core it belongs to, which thread of that core it is, its place
/// in its processor group, and whether SelsaRel is allowed to run on it.
/// </summary>
/// <param name="Index">Position in <see cref="ProcessorLayout.Processors"/>, the machine-wide 0-based order.</param>
/// <param name="Group">The processor group, which is how Windows indexes machines above 64 cores.</param>
/// <param name="Number">The number within the group. A plain 24-processor machine is (0, 0)..(0, 23).</param>
/// <param name="Core">The physical core, again unique across the machine; the monitor's bars are per core.</param>
/// <param name="Thread">Which thread of the core this is: 0 on a single-thread core, 0 and 1 on SMT.</param>
/// <param name="EfficiencyClass">The OS's per-core ranking; higher is faster. Meaningless without <see cref="Kind"/>.</param>
/// <param name="Kind">P-core, E-core, or unclassified.</param>
/// <param name="InAffinity">False when the process affinity mask excludes this processor (WSL2, Citrix, a rebalanced worker).</param>
public sealed record LogicalProcessor(
    int Index,
    int Group,
    int Number,
    int Core,
    int Thread,
    int EfficiencyClass,
    CoreKind Kind,
    bool InAffinity = true);

/// <summary>
/// Every logical processor in the machine and whether SelsaRel may use it. This is what the processor monitor
/// draws bars from: one bar a logical processor, the count read from the machine rather than hard-coded, so the
/// same panel is right on 24, 128, and a hybrid machine with two kinds of core.
///
/// <para>Pure data plus one query: the probes that build it live in <c>CpuLayout</c>, and nothing here reads the
/// OS, so the panel's layout is testable on any machine.</para>
/// </summary>
public sealed record ProcessorLayout
{
    /// <summary>Every logical processor, in machine order.</summary>
    public required IReadOnlyList<LogicalProcessor> Processors { get; init; }

    /// <summary>How many physical cores the OS reports. Fewer than the logical count under SMT.</summary>
    public int Cores { get; init; }

    /// <summary>
    /// Whether <see cref="Cores"/> came from the OS rather than being inferred from the logical count. False makes
    /// the panel say nothing about hybridisation rather than misread a plain machine as one core per thread.
    /// </summary>
    public bool CoresKnown { get; init; } = true;

    /// <summary>How many processor groups the machine has. One until a machine passes 64 logical processors.</summary>
    public int Groups { get; init; } = 1;

    /// <summary>How many logical processors the process is allowed to run on. Below the count when it is capped.</summary>
    public int ProcessorsAvailable { get; init; }

    /// <summary>The processor's marketing name, for the panel header. Null falls back to a count alone.</summary>
    public string? CpuName { get; init; }

    /// <summary>The number of logical processors, and so of bars in the panel.</summary>
    public int LogicalProcessors => Processors.Count;

    /// <summary>True on a P-core/E-core part. The panel keeps one heading per physical core.</summary>
    public bool IsHybrid =>
        Processors.Any(p => p.Kind == CoreKind.Performance)
        && Processors.Any(p => p.Kind == CoreKind.Efficiency);

    /// <summary>True on hyper-threaded silicon: more logical processors than physical cores.</summary>
    public bool HasSmt => Processors.Any(p => p.Thread > 0);

    /// <summary>
    /// True when the process cannot run on every logical processor. The monitor keeps drawing and averaging them
    /// all, so the panel must say what it is averaging over rather than let a fully parked core look like failure.
    /// </summary>
    public bool IsCapped => ProcessorsAvailable > 0 && ProcessorsAvailable < LogicalProcessors;

    /// <summary>How many of the <see cref="Cores"/> are performance cores; zero on a non-hybrid machine.</summary>
    public int PerformanceCores => CoresOf(CoreKind.Performance);

    /// <summary>How many of the <see cref="Cores"/> are efficiency cores; zero on a non-hybrid machine.</summary>
    public int EfficiencyCores => CoresOf(CoreKind.Efficiency);

    /// <summary>
    /// A layout for <paramref name="logicalProcessors"/> processors that know nothing about themselves: one
    /// unclassified processor each in group 0. The fallback when the OS will not say more, and the seed the Windows
    /// probe rewrites once it has said it.
    /// </summary>
    public static ProcessorLayout Plain(int logicalProcessors, int? processorsAvailable = null, string? cpuName = null)
    {
        // The count is floored at 1, so zero or a negative input still yields one processor, and
        // LogicalProcessors is never below 1.
        int count = Math.Max(1, logicalProcessors);
        // A fresh array is built on every call; no two Plain layouts share a processor list.
        LogicalProcessor[] processors = new LogicalProcessor[count];
        for (int index = 0; index < count; index++)
        {
            // Index, Number and Core are all the loop index, with group 0, thread 0, efficiency
            // class 0 and kind Plain. Plain(4) therefore gives (0,0,0,0,0,0) through
            // (3,0,3,3,0,0), with HasSmt and IsHybrid false and zero P-cores and E-cores.
            processors[index] = new LogicalProcessor(index, 0, index, index, 0, 0, CoreKind.Plain);
        }

        // CoresKnown is false, so CoreCount prints only the logical count, and Groups keeps its
        // default of 1. Available is clamped to the range 1 through count: Plain(24) gives 24,
        // Plain(24, 32) gives 24 and Plain(24, 0) gives 1. Only a value below the count, such as
        // Plain(24, 8), makes the layout report as capped.
        return new ProcessorLayout
        {
            Processors = processors,
            Cores = count,
            CoresKnown = false,
            ProcessorsAvailable = Math.Clamp(processorsAvailable ?? count, 1, count),
            CpuName = cpuName,
        };
    }

    /// <summary>
    /// Distinct core numbers mean SMT siblings count once. For example, 4 two-thread P-cores and 8
    /// one-thread E-cores make 16 logical processors but give 4 P-cores and 8 E-cores.
    /// </summary>
    private int CoresOf(CoreKind kind) =>
        Processors.Where(p => p.Kind == kind).Select(p => p.Core).Distinct().Count();
}
