/*
 * Holds, in one init-only record, every value a problem report copied from a running export is
 * built from. Only Version, CopiedAt, Mode and State must be set when an instance is created;
 * everything else may be left out.
 */
using SelsaRel.App.Services.Monitoring;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>The everything-copy payload: version, computer, disk, full OCR
/// config, every worker's state + box + work figures, the settings snapshot,
/// live monitors, and the merged event journal.</summary>
public sealed record ExportDetailsInput
{
    public required string Version { get; init; }
    public required DateTime CopiedAt { get; init; }
    /// <summary>
    /// The project, folder, pace, telemetry, rate, time-left and basis values are nullable, so any
    /// that are unknown stay null.
    /// </summary>
    public string? ProjectName { get; init; }
    public string? ProjectPath { get; init; }
    public string? VolumeName { get; init; }
    public string? VolumeFolder { get; init; }
    public string? OutputFolder { get; init; }
    public required string Mode { get; init; }
    public string? Pace { get; init; }
    public required string State { get; init; }
    public ExportTelemetrySnapshot? Telemetry { get; init; }
    public string? Rate { get; init; }
    public string? TimeLeft { get; init; }
    public string? Basis { get; init; }
    /// <summary>
    /// Each list defaults to an empty array, so a section left unset reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<ExportRailSegment> Steps { get; init; } = Array.Empty<ExportRailSegment>();
    public string? Computer { get; init; }
    public MonitorSample? Monitor { get; init; }
    public string? Disk { get; init; }
    public IReadOnlyList<string> Ocr { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ExportWorkerRow> Workers { get; init; } = Array.Empty<ExportWorkerRow>();
    /// <summary>
    /// Settings is a list of key/value pairs rather than a dictionary, so it keeps the order it was
    /// given in and can hold repeated keys.
    /// </summary>
    public IReadOnlyList<(string Key, string Value)> Settings { get; init; }
        = Array.Empty<(string Key, string Value)>();
    public IReadOnlyList<ExportLogEntry> Events { get; init; } = Array.Empty<ExportLogEntry>();
    /// <summary>
    /// Stays zero unless set.
    /// </summary>
    public long EventsDropped { get; init; }
}
