/*
 * The one process-wide lock every PDFium call runs under. Enter takes the lock and, on the first
 * entry of the process, initialises the library with FPDF_InitLibraryWithConfig before any other
 * call can reach it. The lock is a monitor, so a thread that already holds it may enter again; the
 * returned lease releases one entry when disposed.
 */
using SelsaRel.Pdf.Interop;

namespace SelsaRel.Pdf;

/// <summary>
/// Serialises all access to the native PDFium engine, which is not thread-safe.
/// </summary>
internal static class PdfiumLibrary
{
    private static readonly object Gate = new();

    /// <summary>
    /// Read and written only while holding <see cref="Gate"/>.
    /// </summary>
    private static bool _initialised;

    /// <summary>
    /// Takes the process-wide PDFium lock, initialising the library on first use. Dispose the
    /// lease to release the lock.
    /// </summary>
    public static Lease Enter()
    {
        Monitor.Enter(Gate);
        try
        {
            if (!_initialised)
            {
                // Version 2 reads the user font paths, isolate and embedder slot; all are left
                // empty, so the engine uses its default fonts and runs no scripts.
                var config = new FpdfLibraryConfig { Version = 2 };
                PdfiumNative.FPDF_InitLibraryWithConfig(in config);
                _initialised = true;
            }
        }
        catch
        {
            // A library that can't be loaded leaves the lock free for the next attempt.
            Monitor.Exit(Gate);
            throw;
        }

        return new Lease();
    }

    /// <summary>One held entry of the PDFium lock.</summary>
    public readonly struct Lease : IDisposable
    {
        public void Dispose() => Monitor.Exit(Gate);
    }
}
