/*
 * Declares the engine's C entry points and ties them to one native library handle. The static
 * constructor registers Resolve for this assembly before any member runs, so every P/Invoke naming
 * tesseract is routed through TryLoad. TryLoad loads the platform file under a lock and caches the
 * handle. TesseractRuntime calls TryLoad first to get the load exception for its messages, and
 * later P/Invokes reuse the cached handle.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace SelsaRel.Ocr.Interop;

/// <summary>
/// The libtesseract C API calls the engine uses. The P/Invokes name <c>tesseract</c>. A
/// DllImportResolver maps that name to the platform's file name: tesseract55 on Windows and
/// libtesseract elsewhere. The library is loaded once per process.
/// </summary>
internal static partial class TesseractNative
{
    // Name the P/Invokes use; Resolve maps it to the platform file.
    private const string Lib = "tesseract";
    internal const string WindowsLibraryName = "tesseract55";
    private const string UnixLibraryName = "libtesseract";
    private static readonly Lock s_loadLock = new();
    /// <summary>
    /// Zero until a load succeeds; a failed load leaves it zero, so a later TryLoad tries again.
    /// </summary>
    private static nint s_handle;

    static TesseractNative()
    {
        NativeLibrary.SetDllImportResolver(typeof(TesseractNative).Assembly, Resolve);
    }

    public static bool TryLoad(out Exception? error)
    {
        using (s_loadLock.EnterScope())
        {
            error = null;
            if (s_handle != nint.Zero)
            {
                return true;
            }

            try
            {
                s_handle = NativeLibrary.Load(PlatformLibraryName, typeof(TesseractNative).Assembly, null);
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                error = ex;
                return false;
            }
        }
    }

    private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Other library names and failed loads return zero, so the runtime falls back to its
        // default search.
        if (libraryName != Lib || !TryLoad(out _))
        {
            return 0;
        }

        return s_handle;
    }

    internal static string PlatformLibraryName =>
        OperatingSystem.IsWindows() ? WindowsLibraryName : UnixLibraryName;

    /// <summary>
    /// Values for the engine-mode and page-segmentation arguments of TessBaseAPIInit2 and
    /// TessBaseAPISetPageSegMode.
    /// </summary>
    public const int OEM_LSTM_ONLY = 1;
    public const int PSM_AUTO = 3;
}

internal static partial class TesseractNative
{
    /// <summary>Engine version string.</summary>
    [LibraryImport(Lib)]
    public static partial nint TessVersion();

    /// <summary>Frees text returned by the engine, such as <see cref="TessBaseAPIGetUTF8Text"/>.</summary>
    [LibraryImport(Lib)]
    public static partial void TessDeleteText(nint text);

    /// <summary>Returns an opaque TessBaseAPI*, 0 on failure.</summary>
    [LibraryImport(Lib)]
    public static partial nint TessBaseAPICreate();

    [LibraryImport(Lib)]
    public static partial void TessBaseAPIDelete(nint handle);

    /// <summary>
    /// Name and value are marshalled as UTF-8 strings.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial int TessBaseAPISetVariable(nint handle, string name, string value);

    /// <summary>
    /// Takes raw byte pointers so callers can pass NUL-terminated bytes, such as those from
    /// NativePath.Encode, instead of marshalled strings.
    /// </summary>
    [LibraryImport(Lib)]
    internal static unsafe partial int TessBaseAPIInit2(nint handle, byte* datapath, byte* language, int oem);

    [LibraryImport(Lib)]
    public static partial void TessBaseAPISetPageSegMode(nint handle, int mode);

    /// <summary>
    /// The image is passed as a raw pixel pointer with its width, height, bytes per pixel and bytes
    /// per row.
    /// </summary>
    [LibraryImport(Lib)]
    public static unsafe partial void TessBaseAPISetImage(
        nint handle,
        byte* imagedata,
        int width,
        int height,
        int bytesPerPixel,
        int bytesPerLine);

    [LibraryImport(Lib)]
    public static partial void TessBaseAPISetSourceResolution(nint handle, int ppi);

    /// <summary>
    /// The monitor handle gives the engine the cancel check to poll during recognition.
    /// </summary>
    [LibraryImport(Lib)]
    public static partial int TessBaseAPIRecognize(nint handle, nint monitor);

    [LibraryImport(Lib)]
    public static partial nint TessBaseAPIGetUTF8Text(nint handle);

    [LibraryImport(Lib)]
    public static partial int TessBaseAPIMeanTextConf(nint handle);

    [LibraryImport(Lib)]
    public static partial void TessBaseAPIClear(nint handle);

    [LibraryImport(Lib)]
    public static partial void TessBaseAPIEnd(nint handle);

    [LibraryImport(Lib)]
    public static partial nint TessMonitorCreate();

    /// <summary>Frees the monitor only; the cancel flag it polls belongs to the caller.</summary>
    [LibraryImport(Lib)]
    public static partial void TessMonitorDelete(nint monitor);

    /// <summary>
    /// cancelFunc is a native function pointer; TessMonitorSetCancelThis supplies the pointer
    /// passed to it.
    /// </summary>
    [LibraryImport(Lib)]
    public static partial void TessMonitorSetCancelFunc(nint monitor, nint cancelFunc);

    /// <summary>Opaque "this" passed to the cancel callback.</summary>
    [LibraryImport(Lib)]
    public static unsafe partial void TessMonitorSetCancelThis(nint monitor, void* cancelThis);
}
