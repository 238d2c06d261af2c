/*
 * Computes the X position and width of a bar's start, centre and end slots from the bar width and
 * the three wanted widths, optionally mirrored.
 */
using System;
using System.Linq;

namespace SelsaRel.Core.Layout;

/// <summary>
/// Where one slot of the viewer lists' strip falls, and how wide it is.
/// </summary>
public readonly record struct BarSlot(double X, double Width);

/// <summary>
/// Arranges the three slots a control's one-line bar carries: two ends and a centre.
///
/// Room is given in order: the start end first, capped to the bar; then the end, which
/// is dropped if it does not fit beside the start; then the centre, which is dropped if
/// it does not fit between the two ends. The centre is placed in the middle of the room
/// the ends leave free.
/// </summary>
public static class CenterBarLayout
{
    /// <summary>
    /// The three slots of a one-line bar <paramref name="width"/> wide whose ends want
    /// <paramref name="start"/> and <paramref name="end"/>, with the centre wanting
    /// <paramref name="center"/> centred between them.
    /// </summary>
    /// <remarks>
    /// Mirrored, the start slot sits at the bar's right edge and the end slot at its
    /// left edge.
    /// </remarks>
    public static (BarSlot Start, BarSlot Center, BarSlot End) Arrange(
        double width, double start, double center, double end, bool mirrored)
    {
        // Negative widths are treated as zero and start is clamped to the bar, so every slot width
        // stays between zero and the bar width.
        width = Math.Max(0, width);
        var startWidth = Math.Clamp(start, 0, width);
        // End and centre are all-or-nothing: each keeps its full width if it fits the room left,
        // and otherwise drops to zero.
        var endWidth = Math.Max(0, end) <= width - startWidth ? Math.Max(0, end) : 0;
        var centerWidth = Math.Max(0, center) <= width - startWidth - endWidth ? Math.Max(0, center) : 0;
        // The free room lies between the two ends: after the start slot when unmirrored, and after
        // the end slot at the left edge when mirrored.
        var shelfStart = mirrored ? endWidth : startWidth;
        var rest = Math.Max(0, width - startWidth - endWidth - centerWidth);
        BarSlot startSlot = new(mirrored ? width - startWidth : 0, startWidth);
        BarSlot endSlot = new(mirrored ? 0 : width - endWidth, endWidth);
        // Example: width 100, start 30, centre 20 and end 40 put the start at 0 and the end at 60,
        // leave rest 10, and place the centre at 30 + 5 = 35. Mirrored, the start sits at 70, the
        // end at 0 and the centre at 40 + 5 = 45.
        BarSlot centerSlot = new(shelfStart + rest / 2, centerWidth);
        return (startSlot, centerSlot, endSlot);
    }
}
