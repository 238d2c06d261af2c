/*
 * Blittable mirrors of the engine's library configuration, float rectangle and float size
 * structures; with sequential layout, field order and types must match the native definitions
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
}
