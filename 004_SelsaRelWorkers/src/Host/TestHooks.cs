/*
 * Lets tests trigger faults inside a real worker through the ordinary job path. Apply runs on each
 * job's source path: it checks a once-read environment flag and, when enabled, reads a directive
 * after the last '#'. The directive can kill the process, block it forever, throw, flood both
 * output streams, or occupy the job for a timed period. Every recognised directive is removed from
 * the path before the job continues. Timed directives watch the job's cancellation token and end
 * in OperationCanceledException once it fires.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Host;

/// <summary>Fault-injection hooks that let tests drive real child processes — a crash, a hang, incidental
/// output — through the live launch path, without shipping test binaries in the app. Active only when the
/// SELSAREL_WORKER_TEST_HOOKS environment variable is "1" in the worker's own environment; the product never
/// sets it, so the per-job fast path costs one cached boolean.</summary>
internal static class TestHooks
{
    public const string EnvironmentVariable = "SELSAREL_WORKER_TEST_HOOKS";

    /// <summary>
    /// Read once at type initialisation, so changing the variable later has no effect in a running
    /// worker.
    /// </summary>
    private static readonly bool s_enabled =
        Environment.GetEnvironmentVariable(EnvironmentVariable) == "1";

    /// <summary>Applies any test directive encoded in the source path, returning the path with it removed. The
    /// encoding rides inside an ordinary path string ("<c>C:\bad.pdf#crash</c>") so a test reaches the worker
    /// through the very same job path a real document takes.</summary>
    public static string Apply(string path, JobKind kind, CancellationToken cancellationToken)
    {
        if (!s_enabled)
            return path;

        // Directives are split at the LAST '#' so a '#' in the directory part can't be misread as one.
        var marker = path.LastIndexOf('#');
        if (marker < 0)
            return path;

        // For example, "C:\docs#2\a.pdf#crash" splits into base "C:\docs#2\a.pdf" and directive
        // "crash". By contrast, "C:\docs#2\a.pdf" yields directive "2\a.pdf", which matches
        // nothing.
        var basePath = path[..marker];
        var directive = path[(marker + 1)..];
        switch (directive)
        {
            case "crash":
                Crash();
                return basePath;

            case "hang":
                // This wait is not tied to the token, so cancel cannot end it. Only the process
                // ending does, for example the host's exit grace after the pipe closes.
                Thread.Sleep(Timeout.Infinite);
                return basePath;

            case "crashocr":
                // Crashes only on the OCR job. The metadata job of the same file stays untouched.
                if (kind == JobKind.Ocr)
                    Crash();
                return basePath;

            case "crashmeta":
                // Crashes only on the ReadMetadata job — a document that kills the metadata read itself.
                if (kind == JobKind.ReadMetadata)
                    Crash();
                return basePath;

            case "throw":
                // The host catches this like any failure, so the job gets an Error response and
                // the worker keeps running.
                throw new InvalidOperationException("Test hook: a managed exception in the worker.");

            case "crashonce":
                // Crashes only on the first attempt at this file — the retry then succeeds, so the runner's
                // controlled retry is exercised through the real product launch path.
                var markerPath = basePath + ".crashonce";
                // The marker sits beside the document, e.g. "C:\bad.pdf.crashonce". It is written
                // empty before the crash so it persists, and nothing here deletes it, so every
                // later attempt passes.
                if (!File.Exists(markerPath))
                {
                    File.WriteAllText(markerPath, "");
                    Crash();
                }

                return basePath;

            case "noisy":
                // Writes well past the captured-output limit on both streams, to prove the host drains
                // output on a background thread (so the child can't block on a full pipe) and truncates.
                var noise = new string('x', 1000);
                // 2000 lines of 1000 characters each, roughly 2 MB of text per stream.
                for (var i = 0; i < 2000; i++)
                {
                    Console.Error.WriteLine(noise);
                    Console.Out.WriteLine(noise);
                }

                return basePath;

            default:
                // NumberStyles.None accepts digits only. "sleep=250" waits 250 ms, while
                // "sleep=-1" or "sleep= 5" fails to parse and falls through, leaving the path
                // whole.
                if (directive.StartsWith("sleep=", StringComparison.Ordinal) &&
                    int.TryParse(directive.AsSpan(6), NumberStyles.None, CultureInfo.InvariantCulture,
                        out var milliseconds))
                {
                    // A cooperative slot that waits while watching cancellation, so cancel and recovery both
                    // interrupt it.
                    cancellationToken.WaitHandle.WaitOne(milliseconds);
                    // Throws OperationCanceledException when the wait ended because of a cancel,
                    // and otherwise does nothing.
                    cancellationToken.ThrowIfCancellationRequested();
                    return basePath;
                }

                if (directive.StartsWith("trickle=", StringComparison.Ordinal) &&
                    int.TryParse(directive.AsSpan(8), NumberStyles.None, CultureInfo.InvariantCulture,
                        out var trickleMilliseconds))
                {
                    // A slot that burns CPU in short bursts with short waits between them, and stops
                    // early once cancelled.
                    var burn = Stopwatch.StartNew();
                    while (burn.ElapsedMilliseconds < trickleMilliseconds)
                    {
                        // Each round spins about 2 ms and then waits up to 18 ms, a duty cycle
                        // near 10%. So "trickle=100" gives about five rounds.
                        var burstUntil = burn.ElapsedMilliseconds + 2;
                        while (burn.ElapsedMilliseconds < burstUntil)
                            Thread.SpinWait(64);
                        // WaitOne returns true as soon as the token is cancelled, which ends the
                        // loop early.
                        if (cancellationToken.WaitHandle.WaitOne(18))
                            break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    return basePath;
                }

                // An unrecognised directive leaves the '#' part in place, so the job receives the
                // path unchanged.
                return path;
        }
    }

    /// <summary>Simulates a native crash: the process dies at once, without unwinding and without sending a
    /// response, so a test exercises recovery.</summary>
    [DoesNotReturn]
    private static void Crash() => Environment.FailFast("SelsaRel worker test hook: crash");
}
