/*
 * Loads the native engine at most once per process and accepts it only if its version string
 * starts with "5.". Load failures become messages telling the user what to install or reinstall.
 * EnsureInitialized caches the version in a volatile field that is read without the lock, and
 * takes the lock until one call succeeds. A failed attempt leaves the cache empty, so the next
 * call tries again. Probe wraps it for callers that want a yes-or-no result with a message instead
 * of an exception.
 */
using System.Runtime.InteropServices;
using SelsaRel.Ocr.Interop;

namespace SelsaRel.Ocr;

/// <summary>
/// One-time loading and version check of the native Tesseract engine, plus a non-throwing
/// availability probe. <see cref="TesseractNative"/> exposes the raw engine calls. Only
/// Tesseract 5.x is accepted; any other version is refused up front.
/// </summary>
internal static class TesseractRuntime
{
    private static volatile string? s_version;
    private static readonly Lock s_sync = new();

    /// <exception cref="InvalidOperationException">The engine binary is unusable (message names the fix).</exception>
    public static string EnsureInitialized()
    {
        if (s_version != null)
        {
            return s_version;
        }

        using (s_sync.EnterScope())
        {
            // The second check inside the lock keeps two threads that both saw null from loading
            // and checking twice.
            if (s_version != null)
            {
                return s_version;
            }

            // Limit the engine's OpenMP threads to one.
            Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", "1");

            // The thread limit is set above, before the library loads, so it is in place before
            // any engine code runs.
            if (!TesseractNative.TryLoad(out var loadError))
            {
                throw new InvalidOperationException(DescribeLoadFailure(loadError));
            }

            string version;
            try
            {
                // A missing TessVersion export or a null result leaves version empty, and the
                // check below then fails.
                version = (Marshal.PtrToStringUTF8(TesseractNative.TessVersion()) ?? "").Trim();
            }
            catch (EntryPointNotFoundException)
            {
                version = "";
            }

            // Example: "5.5.0" passes, while "4.1.1" or an empty string throws.
            if (!version.StartsWith("5.", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"The installed OCR engine (Tesseract '{version}') isn't the supported version 5. Reinstall SelsaRel.");
            }

            SilenceDiagnostics();
            // The version is published last, so other threads skip the lock only after the version
            // check and diagnostics setup are done.
            s_version = version;
            return version;
        }
    }

    // Probe of engine health that never throws: load and version only.
    public static OcrAvailability Probe()
    {
        try
        {
            return new OcrAvailability(true, EnsureInitialized(), null);
        }
        catch (InvalidOperationException error)
        {
            // Already carries the full user-facing diagnostic text.
            return new OcrAvailability(false, null, error.Message);
        }
        catch (Exception error)
        {
            // Any other exception keeps only its first line, behind a fixed prefix.
            return new OcrAvailability(false, null, "The OCR engine could not be started: " + FirstLine(error.Message));
        }
    }

    // Sends the engine's debug output to /dev/null.
    private static void SilenceDiagnostics()
    {
        // A temporary API instance exists only to set the variable and is deleted in the finally
        // block even if that call throws; a zero handle skips the step.
        var probe = TesseractNative.TessBaseAPICreate();
        if (probe == 0)
        {
            return; // nothing to configure
        }

        try
        {
            TesseractNative.TessBaseAPISetVariable(probe, "debug_file", "/dev/null");
        }
        finally
        {
            TesseractNative.TessBaseAPIDelete(probe);
        }
    }

    private static string DescribeLoadFailure(Exception? error)
    {
        var detail = FirstLine(error?.Message);
        // Off Windows the message is just the first line of the loader error.
        if (!OperatingSystem.IsWindows())
        {
            return "The OCR engine (Tesseract) could not be loaded: " + detail;
        }

        // Any architecture other than x86 and Arm64 is reported as x64.
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.Arm64 => "ARM64",
            _ => "x64",
        };
        // The lowercased architecture name picks the installer file in the download address used
        // by two messages below.
        var redistUrl = "https://aka.ms/vs/17/release/vc_redist." + arch.ToLowerInvariant() + ".exe";
        // Checks run from most to least specific: wrong-architecture binary, missing runtime
        // libraries, missing engine library, then a general hint.
        if (error is BadImageFormatException)
        {
            return $"The OCR engine files don't match this PC's processor ({arch}). Reinstall SelsaRel.";
        }

        // A runtime file counts as missing only when it is in neither the system directory nor any
        // folder FindNativeFile searches. Example: on Arm64 with vcruntime140_1.dll found nowhere,
        // the message names that file and ARM64.
        var missingRedist = VcRuntimeFiles.Where(file =>
            !File.Exists(Path.Combine(Environment.SystemDirectory, file)) &&
            FindNativeFile(file) == null).ToArray();
        if (missingRedist.Length > 0)
        {
            return $"OCR needs the Microsoft Visual C++ Redistributable ({arch}), which isn't installed on this PC " +
                   $"({string.Join(", ", missingRedist)} not found). Install it from {redistUrl}, then try again.";
        }

        if (FindNativeFile(TesseractNative.WindowsLibraryName + ".dll") == null)
        {
            return $"The OCR engine ({TesseractNative.WindowsLibraryName}.dll) is missing from the SelsaRel installation. Reinstall SelsaRel. ({detail})";
        }

        return $"The OCR engine could not be loaded ({detail}). " +
               $"Installing the latest Microsoft Visual C++ Redistributable ({arch}) from {redistUrl} usually fixes this.";
    }

    private static string? FindNativeFile(string fileName)
    {
        // The app's base directory comes first, then each entry of the runtime's native search
        // directory list split on the platform path separator; the first path that exists wins,
        // otherwise null.
        var folders = new List<string> { AppContext.BaseDirectory };
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string extra)
        {
            folders.AddRange(extra.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        }
        return folders.Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists);
    }

    private static string FirstLine(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "unknown error";
        }

        // Example: "Unable to load\r\ndetails" becomes "Unable to load"; null or blank input
        // becomes "unknown error".
        var newline = message.AsSpan().IndexOfAny('\r', '\n');
        return (newline < 0 ? message : message[..newline]).Trim();
    }

    private static readonly string[] VcRuntimeFiles = { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" };
}
