/*
 * Defines immutable telemetry records for worker processes: scheduling preferences, a
 * point-in-time resource snapshot whose counters are nullable, and a history of recent job timings
 * for one job kind. JobTimings works out Mean and Median from its Recent list each time they are
 * read, with nothing cached, and both return null when the list is empty.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SelsaRel.Workers;

/// <summary>Lifetime placement preferences per worker.</summary>
public sealed record WorkerScheduling(
    bool Background,
    ProcessPriorityClass? PriorityClass,
    bool? EfficiencyMode);

/// <summary>Point-in-time resource usage of one worker: CPU, RAM, page faults and IO
/// operation/byte counters.</summary>
/// <remarks>Counters are <c>null</c> when they could not be read.</remarks>
public sealed record WorkerResources(
    int Slot,
    int ProcessId,
    TimeSpan? CpuTime,
    long? PrivateBytes,
    long? PageFaults,
    long? ReadOperations,
    long? WriteOperations,
    long? OtherOperations,
    long? ReadBytes,
    long? WriteBytes);

/// <summary>One job's measured duration plus whether it ran in the background.</summary>
public readonly record struct JobTiming(TimeSpan Elapsed, bool RanInBackground);

/// <summary>Timings of a job kind recently observed on one worker.</summary>
public sealed record JobTimings(
    WorkerJobKind Kind,
    IReadOnlyList<JobTiming> Recent)
{
    /// <summary>Arithmetic mean of <see cref="Recent"/>, or <see langword="null"/> when empty.</summary>
    public TimeSpan? Mean => Recent.Count == 0
        ? null
        : TimeSpan.FromTicks((long)Recent.Average(timing => timing.Elapsed.Ticks));

    /// <summary>Median of <see cref="Recent"/>, or <see langword="null"/> when empty.</summary>
    public TimeSpan? Median
    {
        get
        {
            if (Recent.Count == 0)
                return null;
            // The ticks are sorted ascending into a new array, so Recent keeps its original order.
            long[] ticks = Recent.Select(timing => timing.Elapsed.Ticks).Order().ToArray();
            int mid = ticks.Length / 2;
            // An odd count takes the middle element (10, 20, 30 gives ticks[1] = 20); an even
            // count averages the two middle ones (10, 20, 30, 40 gives (20 + 30) / 2 = 25),
            // truncating any half tick.
            return TimeSpan.FromTicks(ticks.Length % 2 == 1
                ? ticks[mid]
                : (ticks[mid - 1] + ticks[mid]) / 2);
        }
    }
}
