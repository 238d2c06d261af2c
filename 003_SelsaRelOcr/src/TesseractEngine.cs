/*
 * Holds one native engine instance together with its cancel monitor, the native flag that monitor
 * polls, and a reusable grayscale buffer, and releases them in a fixed order. Instances are built
 * only inside this class, which takes ownership of the handles passed to it.
 */
using System.Runtime.InteropServices;
using SelsaRel.Ocr.Interop;

namespace SelsaRel.Ocr;

/// <summary>
/// One loaded Tesseract instance: a BaseAPI, its cancel monitor, the cancel flag the monitor
/// polls, and a reusable grayscale buffer. The only owner of these native handles.
/// </summary>
internal sealed class TesseractEngine : IDisposable
{
    private const int MaxRetainedGrayBytes = 32 * 1024 * 1024;

    private nint _api; // TessBaseAPI*, 0 after Dispose
    private nint _monitor; // native cancel monitor, owned here
    private unsafe int* _cancelFlag; // NativeMemory-owned flag TessMonitor polls
    private byte[]? _gray; // grayscale scratch, grown on demand

    private unsafe TesseractEngine(EngineKey key, nint api, nint monitor, int* cancelFlag)
    {
        Key = key;
        _api = api;
        _monitor = monitor;
        _cancelFlag = cancelFlag;
    }

    public EngineKey Key { get; }

    /// <summary>When the instance last left a recognition.</summary>
    public long ReturnedTimestamp { get; set; }

    public byte[] GetGrayBuffer(int length)
    {
        // The buffer only grows: asking for 100 bytes after 200 returns the 200-byte array. Its
        // contents are uninitialized or left over, so callers must write the first length bytes
        // before reading them.
        if (_gray == null || _gray.Length < length)
        {
            _gray = GC.AllocateUninitializedArray<byte>(length);
        }

        return _gray;
    }

    public unsafe void Dispose()
    {
        // Setting _api to 0 below makes any later Dispose call do nothing.
        if (_api == 0) return;

        TesseractNative.TessBaseAPIEnd(_api);
        TesseractNative.TessBaseAPIDelete(_api);
        _api = 0;
        // The flag is freed only after the monitor that polls it is gone.
        TesseractNative.TessMonitorDelete(_monitor);
        _monitor = 0;
        NativeMemory.Free(_cancelFlag);
        _cancelFlag = null;
        _gray = null;
    }
}
