/*
 * Describes how to start this application again as a worker process, and turns the machine's core
 * counts into limits on concurrent background jobs. The launch factories build either the
 * executable plus the worker switch, or a dotnet host plus an absolute assembly path and the
 * switch. Core detection runs once and is cached; all concurrency limits come from one static
 * calculation over raw core counts.
 */
namespace SelsaRel.Workers;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SelsaRel.Pdf;

/// <summary>How to relaunch this application as a conversion worker.</summary>
public sealed record WorkerLaunch(
    string FileName,
    IReadOnlyList<string> Arguments
)
{
    public const string WorkerSwitch = "--worker";

    /// <summary>
    /// Optional and null by default; neither factory sets it.
    /// </summary>
    public IReadOnlyDictionary<string, string>? EnvironmentVariables { get; init; }

    /// <summary>The executable itself with the worker switch — used by the installed build.</summary>
    public static WorkerLaunch ForCurrentProcess() =>
        new(Environment.ProcessPath
                ?? throw new InvalidOperationException("The path of the running executable is unknown."),
            [WorkerSwitch]);

    /// <summary>A managed assembly — used when running from a build output directory.</summary>
    public static WorkerLaunch ForDotnetAssembly(string dllPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(dllPath);

        string? hostPath = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        // The host path is used only when the variable is non-empty and names an existing file;
        // otherwise the bare name dotnet is used.
        string host = hostPath is { Length: > 0 } && File.Exists(hostPath) ? hostPath : "dotnet";

        // The assembly path is made absolute against this process's current directory, so it does
        // not depend on the worker's working directory.
        return new(host, [Path.GetFullPath(dllPath), WorkerSwitch]);
    }
}

/// <summary>The machine's cores, as the runtime sees them.</summary>
public sealed record CpuTopology(
    int LogicalProcessors,
    int PhysicalCores,
    int PerformanceCores,
    int EfficiencyCores
)
{
    /// <summary>
    /// Detection happens at most once, on first access to Current.
    /// </summary>
    private static readonly Lazy<CpuTopology> s_current =
        new(Platform.SystemResources.DetectCpuTopology);

    public static CpuTopology Current => s_current.Value;

    public bool IsHybrid => PerformanceCores > 0 && EfficiencyCores > 0;

    public string Describe() =>
        IsHybrid
            ? $"{Count(PerformanceCores, "P-core")} + {Count(EfficiencyCores, "E-core")}"
            : Count(PhysicalCores, "core");

    public int BackgroundConcurrency(BackgroundEffort effort) =>
        BackgroundConcurrency(
            effort,
            LogicalProcessors,
            PhysicalCores,
            PerformanceCores,
            EfficiencyCores
        );

    /// <summary>
    /// Takes raw counts rather than an instance, so every core layout can be computed directly.
    /// </summary>
    internal static int BackgroundConcurrency(
        BackgroundEffort effort,
        int logicalProcessors,
        int physicalCores,
        int performanceCores,
        int efficiencyCores
    )
    {
        return effort switch
        {
            BackgroundEffort.Off => 0,
            BackgroundEffort.Low => 1,
            BackgroundEffort.Medium or BackgroundEffort.Max => Math.Max(1, PoolCount()),
            _ => throw new ArgumentOutOfRangeException(nameof(effort), effort, "Unknown background effort."),
        };

        int PoolCount()
        {
            // Hybrid machines size the pool from E-cores only: with 8 P and 16 E cores, Medium
            // gives 8 and Max gives 16. A single E-core gives 0 for Medium, which the caller
            // raises to 1.
            if (performanceCores > 0 && efficiencyCores > 0)
            {
                return effort == BackgroundEffort.Medium
                    ? efficiencyCores / 2
                    : efficiencyCores;
            }

            // With 8 physical and 16 logical cores, Medium gives 4 and Max gives min(6, 12) = 6.
            // With 2 physical cores, Max gives 0, which the caller raises to 1.
            int physical = Math.Max(1, physicalCores);
            int logical = Math.Max(physical, logicalProcessors);
            return effort == BackgroundEffort.Medium
                ? physical / 2
                : Math.Min(physical - 2, logical * 3 / 4);
        }
    }

    private static string Count(int count, string noun) =>
        string.Create(CultureInfo.InvariantCulture, $"{count} {noun}{(count == 1 ? "" : "s")}");

    /// <summary>
    /// Exports run at Max on hybrid machines and at Medium otherwise.
    /// </summary>
    public int BackgroundExportConcurrency => BackgroundConcurrency(IsHybrid ? BackgroundEffort.Max : BackgroundEffort.Medium);
}

/// <summary>
/// The live state of one worker slot, as the application sees it.
/// </summary>
public sealed record WorkerActivity(
    int Slot,
    WorkerSlotState State,
    int? ProcessId,
    WorkerJobInfo? Job,
    WorkerScheduling Scheduling,
    bool RetryPending
);
