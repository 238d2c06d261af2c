/*
 * Holds one native engine instance together with its cancel monitor, the native flag that monitor
 * polls, and a reusable grayscale buffer, and releases them in a fixed order. Instances are built
 * only inside this class, which takes ownership of the handles passed to it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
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

    /// <summary>
    /// Loads the models of <paramref name="key"/> from the folder whose NUL-terminated native
    /// form is <paramref name="dataPath"/>, with the LSTM engine and automatic page segmentation.
    /// </summary>
    /// <exception cref="InvalidOperationException">The engine could not be created or could not load the models.</exception>
    public static unsafe TesseractEngine Create(EngineKey key, byte[] dataPath)
    {
        ArgumentNullException.ThrowIfNull(dataPath);
        nint api = TesseractNative.TessBaseAPICreate();
        if (api == 0)
        {
            throw new InvalidOperationException("The OCR engine (Tesseract) could not create an instance.");
        }

        nint monitor = 0;
        int* cancelFlag = null;
        try
        {
            byte[] language = Encoding.UTF8.GetBytes(key.Languages + "\0");
            fixed (byte* path = dataPath)
            fixed (byte* lang = language)
            {
                if (TesseractNative.TessBaseAPIInit2(api, path, lang, TesseractNative.OEM_LSTM_ONLY) != 0)
                {
                    throw new InvalidOperationException(
                        $"Tesseract could not load the OCR models for \"{key.Languages}\" from \"{key.DataPath}\".");
                }
            }

            TesseractNative.TessBaseAPISetPageSegMode(api, TesseractNative.PSM_AUTO);
            monitor = TesseractNative.TessMonitorCreate();
            if (monitor == 0)
            {
                throw new InvalidOperationException("The OCR engine (Tesseract) could not create a cancel monitor.");
            }

            cancelFlag = (int*)NativeMemory.AllocZeroed(sizeof(int));
            TesseractNative.TessMonitorSetCancelFunc(monitor, (nint)(delegate* unmanaged[Cdecl]<void*, int, byte>)&IsCancelled);
            TesseractNative.TessMonitorSetCancelThis(monitor, cancelFlag);
            return new TesseractEngine(key, api, monitor, cancelFlag);
        }
        catch
        {
            // Nothing was handed to an instance, so everything made so far is released here.
            TesseractNative.TessBaseAPIEnd(api);
            TesseractNative.TessBaseAPIDelete(api);
            if (monitor != 0) TesseractNative.TessMonitorDelete(monitor);
            NativeMemory.Free(cancelFlag);
            throw;
        }
    }

    /// <summary>
    /// Recognizes an 8-bit grayscale image (one byte per pixel, rows packed by
    /// <paramref name="width"/>) scanned at <paramref name="dpi"/>.
    /// </summary>
    /// <returns>The UTF-8 text and mean confidence, or unusable when the engine rejected the image.</returns>
    /// <exception cref="OperationCanceledException">The token was cancelled; the engine stops at its next check.</exception>
    public unsafe (string Text, int Confidence, bool Unusable) Recognize(
        byte[] gray, int width, int height, int dpi, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_api == 0, this);
        Volatile.Write(ref *_cancelFlag, 0);
        // The registration only raises the native flag; the engine polls it through the monitor.
        using (cancellationToken.Register(static state => Volatile.Write(ref *(int*)(nint)state!, 1), (nint)_cancelFlag))
        {
            try
            {
                fixed (byte* pixels = gray)
                {
                    TesseractNative.TessBaseAPISetImage(_api, pixels, width, height, 1, width);
                    TesseractNative.TessBaseAPISetSourceResolution(_api, dpi);
                    int status = TesseractNative.TessBaseAPIRecognize(_api, _monitor);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (status != 0)
                    {
                        return (string.Empty, 0, true);
                    }
                }

                nint text = TesseractNative.TessBaseAPIGetUTF8Text(_api);
                if (text == 0)
                {
                    return (string.Empty, 0, true);
                }

                try
                {
                    return (Marshal.PtrToStringUTF8(text) ?? string.Empty, TesseractNative.TessBaseAPIMeanTextConf(_api), false);
                }
                finally
                {
                    TesseractNative.TessDeleteText(text);
                }
            }
            finally
            {
                // Drops the image and results so the engine holds no pointer into gray.
                TesseractNative.TessBaseAPIClear(_api);
                if (_gray is { Length: > MaxRetainedGrayBytes })
                {
                    _gray = null;
                }
            }
        }
    }

    /// <summary>The monitor's cancel callback: true once the flag it was given is set.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe byte IsCancelled(void* cancelFlag, int words) =>
        Volatile.Read(ref *(int*)cancelFlag) != 0 ? (byte)1 : (byte)0;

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
