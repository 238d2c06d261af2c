/*
 * Blittable mirrors of the engine's library configuration, float rectangle, float size and
 * matrix structures; with sequential layout, field order and types must match the native definitions
 * exactly, or calls read wrong values.
 */
using System;
using System.Runtime.InteropServices;

namespace SelsaRel.Pdf.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct FpdfLibraryConfig
    {
        public int Version;
        public IntPtr UserFontPaths;
        public IntPtr Isolate;
        public uint V8EmbedderSlot;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FsRectF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FsSizeF
    {
        public float Width;
        public float Height;
    }

    /// <summary>
    /// The engine's FS_MATRIX [a b c d e f], mapping (x, y) to (a*x + c*y + e, b*x + d*y + f).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FsMatrix
    {
        public float A;
        public float B;
        public float C;
        public float D;
        public float E;
        public float F;

        public static FsMatrix Identity => new() { A = 1, D = 1 };
    }
}
