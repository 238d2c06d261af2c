/*
 * What a worker process's scheduling reads back as: its priority class and whether its execution
 * speed is throttled, each null when it couldn't be read.
 */
using System.Diagnostics;

namespace SelsaRel.Workers.Platform;

/// <summary>A worker's scheduling as the operating system reports it.</summary>
internal sealed record WorkerModeReadBack(ProcessPriorityClass? PriorityClass, bool? ExecutionSpeedThrottled)
{
    /// <summary>Nothing could be read.</summary>
    public static WorkerModeReadBack Unknown { get; } = new(null, null);
}
