/*
 * Pixel sizes for drawing the keyboard caps and the quick-ref list, given as two presets with two
 * derived widths. For Compact, LabelLineWidth is 56 − 3 − 4 − 2·1 = 47 px. For Full, it is 64 − 4
 * − 4 − 2·4 = 48 px. LongestWordWidth comes to 4.2 · 11 = 46.2 px in both presets, since they
 * share the label font size.
 */
namespace SelsaRel.Core.Commands;

/// <summary>
/// Pixel geometry for drawing the fixed keyboard's caps and the quick-ref list.
/// </summary>
/// <param name="Unit">Cap + gap, in px.</param>
/// <param name="Gap">Gap between caps, in px.</param>
/// <param name="PaddingX">Horizontal label inset, in px.</param>
/// <param name="PaddingY">Vertical label inset, in px.</param>
/// <param name="LegendFontSize">Cap legend font size, in px.</param>
/// <param name="LabelFontSize">Cap label font size, in px.</param>
/// <param name="LabelLineHeight">The label's line pitch, in px.</param>
/// <param name="ListFontSize">Quick-ref list font size, in px.</param>
public sealed record KeyCapMetrics(
    double Unit,
    double Gap,
    double PaddingX,
    double PaddingY,
    double LegendFontSize,
    double LabelFontSize,
    double LabelLineHeight,
    double ListFontSize)
{
    /// <summary>The small cap for crowded hosts.</summary>
    public static KeyCapMetrics Compact { get; } =
        new(Unit: 56, Gap: 3, PaddingX: 1, PaddingY: 1,
            LegendFontSize: 12, LabelFontSize: 11,
            LabelLineHeight: 14, ListFontSize: 11);

    /// <summary>The full-size cap.</summary>
    public static KeyCapMetrics Full { get; } =
        new(Unit: 64, Gap: 4, PaddingX: 4, PaddingY: 2,
            LegendFontSize: 13, LabelFontSize: 11,
            LabelLineHeight: 14, ListFontSize: 13);

    /// <summary>
    /// The width a label line can take, in px — the unit less the gap, a 4 px allowance
    /// and both side insets.
    /// </summary>
    public double LabelLineWidth => Unit - Gap - 4 - 2 * PaddingX;

    /// <summary>
    /// The width allowed for the longest word of a label, in px — 4.2 times
    /// <see cref="LabelFontSize"/>.
    /// </summary>
    public double LongestWordWidth => 4.2 * LabelFontSize;

    /// <summary>
    /// A type-level constant, the same whichever metrics preset is in use.
    /// </summary>
    public const double MarkEdge = 2.0;

    /// <summary>
    /// Also a type-level constant, independent of the Compact or Full values.
    /// </summary>
    public const double MonoAdvance = 0.6;
}
