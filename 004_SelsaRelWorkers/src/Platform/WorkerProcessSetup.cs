/*
 * Prepares a headless worker process once at startup. It switches the GC to batch latency on every
 * OS. On Windows it also turns off the system error dialogs, plus the C runtime's abort message
 * and fault report. A host that lacks the C runtime library or its entry points is tolerated.
 */
using System.Runtime;
using System.Runtime.InteropServices;

namespace SelsaRel.Workers.Platform;

/// <summary>The shared worker-process setup, called once before a worker binds its pipe, whichever host runs:
/// the SelsaRel.Workers entry point or the SelsaRel.App worker verb.</summary>
internal static partial class WorkerProcessSetup
{
    // Windows error-mode flags.
    private const uint SEM_FAILCRITICALERRORS = 0x0001;
    private const uint SEM_NOGPFAULTERRORBOX = 0x0002;
    private const uint SEM_NOOPENFILEERRORBOX = 0x8000;

    // _set_abort_behavior flags (WRITE_ABORT_MSG is bit 0, CALL_REPORTFAULT bit 1).
    private const uint WRITE_ABORT_MSG = 0x1;
    private const uint CALL_REPORTFAULT = 0x2;

    // _set_error_mode modes.
    private const int OUT_TO_STDERR = 1;

    /// <summary>Configures the worker process before it binds its pipe: batch GC latency (fewer pauses) and
    /// the Windows error modes that silence crash dialogs and WER reports in a headless process. The error
    /// mode flags are global per-process.</summary>
    public static void Apply()
    {
        // Batch latency turns off concurrent collection, trading shorter pauses for throughput.
        // The setting applies to the whole process.
        GCSettings.LatencyMode = GCLatencyMode.Batch;

        if (OperatingSystem.IsWindows())
            ApplyWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ApplyWindows()
    {
        // Legacy Win32 silencing — do this regardless of which CRT the host links.
        TryRun(() => SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX));

        // UCRT per-process behaviour: no abort dialog, exit code 3 on abort, and any remaining assertion
        // goes to stderr instead of a dialog. Absent off the C runtime — WinRT host, lean embedded CRT — so
        // missing entry points are tolerated; the runner's own handling still applies there.
        TryRun(() =>
        {
            // The mask names both bits and the flags value is 0, so both are cleared: no abort
            // message and no fault report.
            _ = _set_abort_behavior(0, WRITE_ABORT_MSG | CALL_REPORTFAULT);
            _ = _set_error_mode(OUT_TO_STDERR);
        });
    }

    /// <summary>
    /// Only a missing library or entry point is swallowed. Any other exception from the action
    /// propagates to Apply's caller.
    /// </summary>
    private static void TryRun(Action action)
    {
        try
        {
            action();
        }
        catch (Exception failure) when (failure is DllNotFoundException or EntryPointNotFoundException)
        {
            // This CRT or kernel doesn't export the entry point — the runner's own top-level handling
            // still applies here.
        }
    }

    [LibraryImport("kernel32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static partial uint SetErrorMode(uint mode);

    [LibraryImport("ucrtbase.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static partial uint _set_abort_behavior(uint flags, uint mask);

    [LibraryImport("ucrtbase.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static partial int _set_error_mode(int mode);
}
