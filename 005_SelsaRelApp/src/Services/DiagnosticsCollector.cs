/*
 * Keeps a reference to the running update service and its settings for as long as updates are
 * started, so a diagnostics snapshot or a log line can describe the update state at any time.
 * Without an attached service the summary says so.
 */
using SelsaRel.Updates;

namespace SelsaRel.App.Services;

/// <summary>The update state as the diagnostics report it.</summary>
public static class DiagnosticsCollector
{
    private static IUpdateService? _updates;
    private static IUpdateSettings? _settings;

    /// <summary>Describes <paramref name="updates"/> in diagnostics from now on.</summary>
    public static void AttachUpdates(IUpdateService updates, IUpdateSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
    }

    /// <summary>Forgets the update service, which is being shut down.</summary>
    public static void DetachUpdates()
    {
        _updates = null;
        _settings = null;
    }

    /// <summary>The Updates diagnostics line (<see cref="DiagnosticsInfo.DescribeUpdates"/>); "not started" without a service.</summary>
    public static string UpdatesSummary()
    {
        var (updates, settings) = (_updates, _settings);
        if (updates is null || settings is null) return "not started";
        return DiagnosticsInfo.DescribeUpdates(updates.State, updates.UnsupportedReason, updates.Offer, updates.DownloadPercent,
            settings.AutoCheckForUpdates, settings.LastUpdateCheckUtc, updates.LastError);
    }
}
