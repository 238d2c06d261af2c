/*
 * Lets the engine's save routine write into a .NET stream. The engine calls WriteBlock with a
 * pointer to a FileWrite whose State field holds a GCHandle to a SaveState, and WriteBlock copies
 * each block into that state's stream. The handle must stay allocated for as long as the engine
 * may call back. After the first failure, the exception is kept in SaveState.Error and every later
 * block is refused with 0.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelsaRel.Pdf.Interop
{
    internal static class PdfSaver
    {
        /// <summary>
        /// Writes <paramref name="document"/> to <paramref name="stream"/> as a complete copy. Must be
        /// called under <see cref="PdfiumLibrary.Enter()"/>. An exception the stream threw is
        /// rethrown as it was; a save PDFium refuses on its own raises an IOException.
        /// </summary>
        public static unsafe void Save(IntPtr document, System.IO.Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            var state = new SaveState(stream);
            var handle = GCHandle.Alloc(state);
            try
            {
                var fileWrite = new FileWrite
                {
                    Version = 1,
                    WriteBlock = &WriteBlock,
                    State = GCHandle.ToIntPtr(handle),
                };
                int saved = PdfiumNative.FPDF_SaveAsCopy(document, &fileWrite, new CULong(0));
                if (state.Error is not null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(state.Error);
                if (saved == 0)
                    throw new System.IO.IOException("PDFium could not save the document.");
            }
            finally
            {
                handle.Free();
            }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int WriteBlock(FileWrite* self, void* data, CULong size)
        {
            SaveState? state = null;
            try
            {
                state = (SaveState)GCHandle.FromIntPtr(self->State).Target!;
                if (state.Error is not null)
                    return 0;

                byte* bytes = (byte*)data;
                ulong remaining = size.Value;
                while (remaining > 0)
                {
                    // Spans take an int length, so a block of 3,000,000,000 bytes goes out as
                    // 2,147,483,647 bytes and then 852,516,353 bytes.
                    int chunk = (int)Math.Min(remaining, int.MaxValue);
                    state.Stream.Write(new ReadOnlySpan<byte>(bytes, chunk));
                    bytes += chunk;
                    remaining -= (ulong)chunk;
                }

                return 1;
            }
            catch (Exception ex)
            {
                if (state is not null)
                    state.Error = ex;
                return 0;
            }
        }

        private sealed class SaveState
        {
            public SaveState(System.IO.Stream stream) => Stream = stream;
            public System.IO.Stream Stream { get; }
            public Exception? Error { get; set; }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FileWrite
        {
            public int Version;

            public unsafe delegate* unmanaged[Cdecl]<FileWrite*, void*, CULong, int> WriteBlock;

            public IntPtr State;
        }
    }
}
