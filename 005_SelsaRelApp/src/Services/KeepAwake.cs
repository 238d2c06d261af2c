/*
 * Holds a Windows "system required" power request for as long as an export runs. Begin creates the
 * request with a simple reason string and sets it, then hands back an owner of the handle. Dispose
 * clears and closes the request once, however often it is called. On other platforms, or on any
 * failure, Begin returns null, so callers must accept a missing hold; a using statement accepts a
 * null resource.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelsaRel.App.Services;

/// <summary>Holds a Windows power request — "Exporting a production" — so the computer doesn't sleep
/// during an export: a production's multi-minute render could otherwise end in a half-written PDF.
/// Scoped with using around the export. Best-effort: on failure it logs a warning and the export runs
/// unkept rather than not at all.</summary>
public sealed class KeepAwake : IDisposable
{
    /// <summary>
    /// Passed to Windows as the request's reason string and repeated in the log line when the hold
    /// starts.
    /// </summary>
    public const string Reason = "Exporting a production";

    /// <summary>The power request type that keeps the system awake.</summary>
    private const int PowerRequestSystemRequired = 1;

    /// <summary>The power request's handle; 0 once released (and safe against a double Dispose).</summary>
    private nint _request;

    private KeepAwake(nint request) => _request = request;

    /// <summary>Starts keeping the computer awake for the current process.
    /// Dispose the returned hold to release it; null when no hold could be taken.</summary>
    public static KeepAwake? Begin()
    {
        // Returning before any platform call means the power functions are only ever invoked on
        // Windows.
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            var context = new NativeMethods.REASON_CONTEXT
            {
                Version = NativeMethods.POWER_REQUEST_CONTEXT_VERSION,
                Flags = NativeMethods.POWER_REQUEST_CONTEXT_SIMPLE_STRING,
                SimpleReasonString = Reason
            };
            nint request = NativeMethods.PowerCreateRequest(ref context);
            // Both a zero handle and INVALID_HANDLE_VALUE count as failure. The last Win32 error
            // is read straight away, before anything else can overwrite it.
            if (request == nint.Zero || request == NativeMethods.INVALID_HANDLE_VALUE)
            {
                AppLog.Warn("The computer can't be kept awake during the export", new Win32Exception(Marshal.GetLastWin32Error()));
                return null;
            }
            if (!NativeMethods.PowerSetRequest(request, PowerRequestSystemRequired))
            {
                // The error is captured before CloseHandle runs, because closing the handle could
                // replace the last Win32 error.
                var error = new Win32Exception(Marshal.GetLastWin32Error());
                NativeMethods.CloseHandle(request);
                AppLog.Warn("The computer can't be kept awake during the export", error);
                return null;
            }
            AppLog.Info($"Keeping the computer awake during the export (power request \"{Reason}\")");
            // From here the returned object owns the handle, and only Dispose releases it.
            return new KeepAwake(request);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or Win32Exception)
        {
            AppLog.Warn("The computer can't be kept awake during the export", ex);
            return null;
        }
    }

    public void Dispose()
    {
        // Interlocked.Exchange takes the handle and leaves zero in a single atomic step. Repeated
        // or concurrent Dispose calls therefore see zero and return, so the request is cleared and
        // closed at most once.
        nint request = Interlocked.Exchange(ref _request, nint.Zero);
        if (request == nint.Zero)
            return;
        try
        {
            // The request is cleared before its handle is closed.
            NativeMethods.PowerClearRequest(request, PowerRequestSystemRequired);
            NativeMethods.CloseHandle(request);
            AppLog.Info("The computer may sleep again (the export's power request is cleared)");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            AppLog.Warn("The export's power request couldn't be cleared", ex);
        }
    }
}
