/*
 * Holds the share bar's rectangles, line thickness, hatch spacing and scale as
 * MeterLayout.PlanShare computed them, and works out the hatch lines on demand. HatchLines turns
 * the Inner border and the spacing back into whole device pixels with MeterLayout.Round. It then
 * steps diagonal lines across the border and returns their ends in DIPs, relying on Scale being
 * the one the rectangles were built at.
 */
using System;

namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// The geometry of the bar the share of the busy processors is shown over, in device
/// independent points: the <see cref="Outer"/> border with a padding's width inside it;
/// the <see cref="Inner"/> border within that padding; and inside the
/// <see cref="Inner"/> border, the <see cref="Selsarel"/> band the fraction Selsarel
/// used fills followed by the <see cref="Other"/> band the other programs' share fills,
/// abutting it with nothing between, the rest of the <see cref="Inner"/> border being
/// the empty bar.  Both bands are hatched with lines running down to the left, their
/// spacing <see cref="HatchSpacing"/> apart.
/// </summary>
public sealed record ShareBarPlan(
    MeterRect Outer,
    MeterRect Inner,
    MeterRect Selsarel,
    MeterRect Other,
    double LineThickness,
    double HatchSpacing,
    double Scale)
{
    /// <summary>
    /// The hatch lines, in DIPs: each from its bottom end on the Inner border's bottom
    /// edge to its top end on the top edge, as far to the right as the border is high,
    /// spaced <see cref="HatchSpacing"/> apart in whole device pixels and starting far
    /// enough to the left to cover the whole of the Inner border.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(double X1, double Y1, double X2, double Y2)> HatchLines()
    {
        var lines = new System.Collections.Generic.List<(double X1, double Y1, double X2, double Y2)>();

        var offset = MeterLayout.Round(Inner.X * Scale);
        var top = MeterLayout.Round(Inner.Y * Scale);
        var width = MeterLayout.Round(Inner.Width * Scale);
        var height = MeterLayout.Round(Inner.Height * Scale);
        // The spacing is held to two pixels or more here as well, so a record built with a smaller
        // HatchSpacing still gets separate lines.
        var spacing = Math.Max(2L, MeterLayout.Round(HatchSpacing * Scale));

        // An empty Inner border has no lines.
        if (width <= 0 || height <= 0)
        {
            return lines;
        }

        // Each line seen from its bottom end, rising one pixel for every pixel it
        // runs to the right.
        for (var start = -height; start < width; start += spacing)
        {
            // Each line spans as many pixels across as the border is high, so starting at −height
            // lets the first one reach the top left corner. The lines are not clipped, and their
            // ends can lie outside the border on either side. With a height of 10, a width of 30
            // and a spacing of 5, the starts run −10, −5 and so on up to 25, eight lines.
            lines.Add((
                (offset + start) / Scale,
                (top + height) / Scale,
                (offset + start + height) / Scale,
                top / Scale));
        }

        return lines;
    }
}
