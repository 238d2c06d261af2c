/*
 * Declares the public records the pool reports about workers, one for each failure and one
 * snapshot of counts, and the entry point a worker process calls with the two streams of its job
 * channel.
 */
using System.Text.Json;
using SelsaRel.Ocr;

namespace SelsaRel.Workers;

/// <summary>One worker failure record.</summary>
public sealed record WorkerFailure(
    DateTime TimeUtc,
    string JobKind,
    string SourcePath,
    int? SourcePageIndex,
    string Reason,
    int? ExitCode,
    string StderrTail,
    JobPriority Priority = JobPriority.Export,
    long JobId = 0);

/// <summary>
/// The positional values are required. The init-only properties default to zero, or to the enum's
/// default, when a caller leaves them unset.
/// </summary>
public sealed record WorkerPoolStats(
    int Workers, int Busy, int QueuedExport, int QueuedBackground,
    long JobsCompleted, long JobsFailed, int Restarts)
{
    public int BusyBackground { get; init; }
    public int BusyExport { get; init; }
    public int ExportLimit { get; init; }
    public ExportProfile ExportProfile { get; init; }

    /// <summary>Workers that are spawned but not yet ready.</summary>
    public int Starting { get; init; }
}

/// <summary>Worker process entry point: the two streams are the job channel.</summary>
public static class WorkerHost
{
    public static int Run(Stream input, Stream output)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        // stdout belongs to the frame protocol; diagnostics go to stderr.
        Console.SetOut(Console.Error);
        // Process setup runs before the session is created, and the session's Run result is passed
        // back unchanged as this method's result.
        Platform.WorkerProcessSetup.Apply();
        return new Host.WorkerHostSession(input, output).Run();
    }
}
