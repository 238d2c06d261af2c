/*
 * Describes how an export is monitored: a sampling interval held to a minimum, and whether machine
 * sampling is on. FromEnvironment reads only the sampling flag from one environment variable, so
 * an unset variable leaves sampling on and the interval at its default. MaxProcessorsShown is also
 * the limit MeterLayout.ModeOf uses to choose a per-processor grid over an average.
 */
using System;

namespace SelsaRel.App.Services.Monitoring;

/// <summary>Whether to monitor an export, and how.</summary>
public sealed record ExportMonitorOptions
{
    /// <summary>The environment variable <see cref="FromEnvironment"/> reads.</summary>
    public const string EnvironmentVariable = "SELSAREL_EXPORT_MONITOR";

    /// <summary>How often to sample unless told otherwise.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);

    /// <summary>The shortest interval <see cref="Interval"/> accepts.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The number of logical processors a record will show: a machine with more gets an
    /// aggregate record instead.
    /// </summary>
    public const int MaxProcessorsShown = 128;

    /// <summary>
    /// Starts at one second, so options built without setting Interval keep the default.
    /// </summary>
    private readonly TimeSpan _interval = DefaultInterval;

    /// <summary>
    /// How often to sample, no shorter than <see cref="MinimumInterval"/>.
    /// </summary>
    public TimeSpan Interval
    {
        get => _interval;
        // An interval shorter than 50 milliseconds makes the initializer throw; it is not raised
        // to the minimum.
        init => _interval = value >= MinimumInterval
            ? value
            : throw new ArgumentOutOfRangeException(
                nameof(Interval), value, "The monitor's interval is too short.");
    }

    /// <summary>Whether the machine that wrote the record may be sampled while it does.</summary>
    public bool MachineSampling { get; init; } = true;

    /// <summary>
    /// Whether a value shaped like a request to do without the monitor really is one:
    /// off, 0, false, no, with surrounding whitespace ignored and anything else,
    /// including the empty string, not one.
    /// </summary>
    public static bool IsOff(string? value)
    {
        var trimmed = value?.Trim();

        // Null, empty and all-whitespace values are not off. The words are matched ignoring case,
        // while 0 must match exactly, so " No " is off and "00" is not.
        return trimmed is { Length: > 0 }
            && (trimmed.Equals("off", StringComparison.OrdinalIgnoreCase)
                || trimmed is "0"
                || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The options the environment asks for.</summary>
    public static ExportMonitorOptions FromEnvironment() =>
        new() { MachineSampling = !IsOff(Environment.GetEnvironmentVariable(EnvironmentVariable)) };
}
