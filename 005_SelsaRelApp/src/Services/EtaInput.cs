/*
 * Bundles everything one ETA render reads into one immutable value: export telemetry, worker pool
 * stats, activity, timing estimates and cancellation.
 */
using SelsaRel.Core.Export;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>Complete immutable reducer input for one render presentation.</summary>
public sealed record EtaInput
{
    /// <summary>
    /// Only Telemetry must be set, and the other properties keep their type defaults when omitted.
    /// </summary>
    public required ExportTelemetrySnapshot Telemetry { get; init; }
    public WorkerPoolStats Pool { get; init; }
    public IReadOnlyList<WorkerActivity> Activity { get; init; }
    public EtaJobTimings JobTimings { get; init; }
    public bool Cancelling { get; init; }
}
