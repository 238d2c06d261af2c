/*
 * Bit flags, one per power of two from 1 to 65536, so several risks combine with bitwise OR into
 * one value, and None (0) means no flag is set.
 */
using System;

namespace SelsaRel.Pdf
{
    [System.Flags]
    internal enum StampRisk
    {
        None = 0,
        Images = 1 << 0,
        PrivateCopy = 1 << 1,
        ContentUnread = 1 << 2,
        NoObjects = 1 << 3,
        NoPainting = 1 << 4,
        InlineImage = 1 << 5,
        UnfinishedEnd = 1 << 6,
        MarkedContent = 1 << 7,
        GraphicsState = 1 << 8,
        MatrixLeft = 1 << 9,
        TextObject = 1 << 10,
        OpenPath = 1 << 11,
        Compatibility = 1 << 12,
        TooDeep = 1 << 13,
        NotWrapped = 1 << 14,
        Malformed = 1 << 15,
        ObjectCount = 1 << 16,
    }
}
