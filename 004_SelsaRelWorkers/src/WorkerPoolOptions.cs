/*
 * Holds the pool's settings as mutable properties, where BelowNormalPriority defaults to true and
 * JobTimeout to five minutes, plus the WorkerCapabilities record carrying an engine's version,
 * optional error text and language list.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SelsaRel.Core;
using SelsaRel.Ocr;
using SelsaRel.Pdf;

namespace SelsaRel.Workers;

/// <summary>Pool configuration.</summary>
public sealed class WorkerPoolOptions
{
    /// <summary>Number of worker processes.</summary>
    public int WorkerCount { get; set; }
    public string? TessdataRoot { get; set; }
    public string? UserTessdataRoot { get; set; }
    public string? OcrCacheFolder { get; set; }
    /// <summary>
    /// Optional callback that maps an int to a password string, and it may itself return null.
    /// </summary>
    public Func<int, string?>? PasswordForSource { get; set; }
    public bool BelowNormalPriority { get; set; } = true;
    /// <summary>Host-side per-job timeout.</summary>
    public TimeSpan JobTimeout { get; set; } = TimeSpan.FromMinutes(5);
    public string? FailureLogFolder { get; set; }
    public bool MultiSessionHost { get; set; }
}

/// <summary>Engine facts relayed from a live worker.</summary>
public sealed record WorkerCapabilities(
    string TesseractVersion, string? OcrError, IReadOnlyList<string> Languages);
