/*
 * Turns a processor layout and a content scale into meter geometry, rounding every size to whole
 * device pixels first and doing the layout in integer pixels. It divides by the scale only when
 * building each MeterRect, so equal cells stay equal on screen. ModeOf chooses between a
 * per-processor grid, one averaged cell or nothing, and Plan uses GridShape for rows and columns
 * and MakeCell to split each cell into border and content box. TraceHistory feeds one series into
 * a sink inside a cell's content box, and PlanShare lays out the share bar the same pixel-first
 * way.
 */
using System;

namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// The geometry of the processor meter, worked out in whole device pixels so that
/// the cells of the grid are all the same size.
/// </summary>
public static class MeterLayout
{
    /// <summary>What the meter shows for this sample.</summary>
    public static MeterMode ModeOf(MonitorSample? sample) => sample switch
    {
        null => MeterMode.None,
        { Source: ProcessorSource.PerProcessor, Layout.LogicalProcessors: <= ExportMonitorOptions.MaxProcessorsShown } => MeterMode.PerProcessor,
        { Source: ProcessorSource.PerProcessor or ProcessorSource.Aggregate } => MeterMode.Average,
        _ => MeterMode.None,
    };

    /// <summary>
    /// The near-square grid for <paramref name="cells"/> cells: among the
    /// factorisations with no more rows than columns and at most twice as many
    /// columns as rows, the one closest to square; if there is none, as many rows
    /// as the square root allows, the trailing cells of the last row standing empty.
    /// </summary>
    public static (int Rows, int Columns) GridShape(int cells)
    {
        // A zero or negative count gives an empty 0 by 0 grid.
        if (cells <= 0)
        {
            return (0, 0);
        }

        // Math.Sqrt works in double, so the floor is nudged up and down until root squared is at
        // most cells and (root + 1) squared is above it; the products are taken in long so they
        // cannot overflow for large counts.
        var root = (int)Math.Sqrt(cells);
        while ((long)(root + 1) * (root + 1) <= cells)
        {
            root++;
        }

        while ((long)root * root > cells)
        {
            root--;
        }

        // Divisors are tried from the square root downwards, so the first fit is the closest to
        // square. The loop variable becomes the row count and the quotient the column count, kept
        // to at most twice the rows: for 12 cells the divisor 3 gives 3 rows of 4.
        for (var rows = root; rows >= 1; rows--)
        {
            if (cells % rows == 0 && cells / rows <= 2 * rows)
            {
                return (rows, cells / rows);
            }
        }

        // Reached when no divisor keeps the ratio, as with 7 cells: root is 2, and 1 row of 7 is
        // too wide, so 2 rows of (7 + 1) / 2 = 4 columns are used and the last cell stays empty.
        return (root, (cells + root - 1) / root);
    }

    /// <summary>
    /// The meter of <paramref name="layout"/> at the content scale
    /// <paramref name="scale"/>, in a <paramref name="size"/> by
    /// <paramref name="size"/> DIP plot.
    /// </summary>
    public static MeterPlan Plan(
        ProcessorLayout layout,
        MeterMode mode,
        double scale,
        double size = 152d,
        MeterMetrics? metrics = null)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var drawing = metrics ?? MeterMetrics.Default;
        // A scale that is NaN, infinite, zero or negative is treated as 1.
        var s = double.IsFinite(scale) && scale > 0 ? scale : 1d;

        // Nothing to draw: an empty plan of zero size.
        if (mode == MeterMode.None)
        {
            return new(mode, Array.Empty<MeterCell>(), width: 0, height: 0,
                rows: 0, columns: 0, cellWidth: 0, cellHeight: 0, gap: 0, s);
        }

        // The plot and its padding whole pixels, so that everything after is
        // integer arithmetic and nothing is rounded twice.
        var total = Px(double.IsFinite(size) && size > 0 ? size : 152d);

        // Px rounds DIPs to device pixels, never below one. CellSize splits the plot among across
        // cells with across − 1 gaps of p pixels, dropping the remainder so every cell gets the
        // same whole size.
        long Px(double dips) => Math.Max(1L, Round(dips * s));

        // At scale 1.5 a 152 DIP plot is 228 pixels, and four columns with 6 pixel gaps get (228 −
        // 18) / 4 = 52 pixels each; the 2 pixels left over stay unused at the right.
        long CellSize(long across, long p) => (total - (across - 1L) * p) / across;

        // The edge in pixels, at least one, so every cell keeps a border band; at scale 1.5 an
        // edge of 1 DIP rounds away from zero to 2 pixels.
        var pad = Px(drawing.Edge);

        // The average cell carries -1 where a processor index would go, and is a square the size
        // of the whole plot.
        if (mode == MeterMode.Average)
        {
            // One cell filling the plot.
            var average = MakeCell(-1, 0, 0, total, total, pad, s);
            return new(mode, new[] { average }, width: total / s, height: total / s,
                rows: 1, columns: 1, cellWidth: total / s, cellHeight: total / s, gap: 0, s);
        }

        var cells = layout.LogicalProcessors;
        var (rows, columns) = GridShape(cells);

        // GridShape gives 0 by 0 for zero cells, so the plot keeps its size while holding no
        // cells.
        if (cells == 0)
        {
            // No processors: an empty plot.
            return new(mode, Array.Empty<MeterCell>(), width: total / s, height: total / s,
                rows: 0, columns: 0, cellWidth: 0, cellHeight: 0, gap: 0, s);
        }

        // The gap by the room each cell has; none at all if even the smallest gap
        // leaves no pixel for a cell.
        var across = Math.Max(rows, columns);
        // This is the room per cell in DIPs along the side with more cells. For 8 processors on 2
        // rows of 4 at 152 DIPs it is 38, at least RoomyCell, so the 4 DIP CellGap is used, which
        // is 6 pixels at scale 1.5.
        var perCell = total / s / across;
        var p = Px(perCell >= drawing.RoomyCell ? drawing.CellGap
            : perCell >= drawing.SmallCell ? drawing.SmallCellGap
            : drawing.TinyCellGap);

        // Even one pixel of gap can be too much when there are more cells across than pixels to
        // spare, and then the cells abut.
        if (CellSize(across, p) < 1L)
        {
            p = 0L;
        }

        // Width and height are split separately, so cells are square only when rows equal columns;
        // in the 2 by 4 example they are 52 by (228 − 6) / 2 = 111 pixels. Both are kept at one
        // pixel or more.
        var cellWidth = Math.Max(1L, CellSize(columns, p));
        var cellHeight = Math.Max(1L, CellSize(rows, p));

        // The processors fill the grid row by row from the top left.
        var full = new MeterCell[cells];
        // Processors[i] is read for every i below LogicalProcessors, so the layout needs at least
        // that many entries; each cell keeps that processor's Index rather than i.
        for (var i = 0; i < cells; i++)
        {
            var row = i / columns;
            var column = i % columns;
            full[i] = MakeCell(layout.Processors[i].Index, column * (cellWidth + p),
                row * (cellHeight + p), cellWidth, cellHeight, pad, s);
        }

        // The nominal sizes and gap go back to DIPs here, and the plot size comes from the rounded
        // total: 228 / 1.5 = 152 in the example.
        return new(mode, full, width: total / s, height: total / s,
            rows: rows, columns: columns, cellWidth: cellWidth / s, cellHeight: cellHeight / s, gap: p / s, s);
    }

    /// <summary>
    /// The recent graph of one series of <paramref name="history"/> laid out in
    /// <paramref name="inner"/> — the content box of that series's cell — ending at
    /// its right edge.  Adjacent defined samples are joined; samples with no value
    /// are skipped and so break the line.  The line is inset by half of
    /// <paramref name="lineThickness"/> so that it stays inside the box.
    /// </summary>
    public static void TraceHistory<TSink>(
        ProcessorHistory history,
        int series,
        MeterRect inner,
        double lineThickness,
        ref TSink sink)
        where TSink : IHistoryGraphSink
    {
        ArgumentNullException.ThrowIfNull(history);

        var count = history.Count;
        // Nothing is traced when there are no samples, the box is empty or the series is not
        // present.
        if (count == 0 || inner.IsEmpty || !history.HasSeries(series))
        {
            return;
        }

        // A thickness that is NaN, infinite or not positive counts as zero, so the line is not
        // inset. The inset is capped at half the box, so left never passes right.
        var thickness = double.IsFinite(lineThickness) && lineThickness > 0 ? lineThickness : 0d;
        var insetX = Math.Min(thickness, inner.Width) / 2d;
        var insetY = Math.Min(thickness, inner.Height) / 2d;

        var left = inner.X + insetX;
        var right = inner.Right - insetX;

        // The newest sample sits on the right edge, the older ones a step apart,
        // the history's capacity spanning the whole width.
        var step = history.Capacity > 1 ? (right - left) / (history.Capacity - 1) : 0d;
        // The newest index, count − 1, maps to right, and each older index is one step further
        // left. With a capacity of 60 and 59 DIPs between left and right the step is 1, so ten
        // samples span the rightmost 9 DIPs. A capacity of one or less gives step 0 and puts every
        // sample on the right edge.
        double XOf(int index) => right - ((count - 1 - index) * step);

        var top = inner.Y + insetY;
        var height = inner.Height - (2 * insetY);
        // The box's bottom is passed to the sink with every run's start and end.
        var baseline = inner.Bottom;

        // The run of the defined samples being traced, and where they start.
        var start = -1;
        var startY = 0d;

        // Running one past the last sample feeds a NaN that closes a run still open at the end.
        for (var i = 0; i <= count; i++)
        {
            var value = i < count ? history.At(series, i) : double.NaN;

            if (double.IsNaN(value))
            {
                if (start >= 0)
                {
                    var last = XOf(i - 1);

                    // BeginRun was never called for a run of exactly one sample, so the whole run
                    // is drawn here.
                    if (start == i - 1)
                    {
                        // One defined sample: a flat span a step wide around it,
                        // kept inside the box.
                        var a = Math.Max(left, last - (step / 2d));
                        // The span is clamped to the box. For the newest sample b is right, so the
                        // span is only half a step wide, and with step 0 it has no width.
                        var b = Math.Min(right, last + (step / 2d));

                        sink.BeginRun(a, startY, baseline);
                        sink.LineTo(b, startY);
                        sink.EndRun(b, baseline);
                    }
                    else
                    {
                        // A longer run has already been begun and extended, so only its end at the
                        // last defined sample is left.
                        sink.EndRun(last, baseline);
                    }

                    start = -1;
                }

                continue;
            }

            // Values are clamped to 0..1, with 1 at the top: a value of 0.25 in a 40 DIP high area
            // lies 30 DIPs below top.
            var y = top + ((1d - Math.Clamp(value, 0d, 1d)) * height);

            if (start < 0)
            {
                start = i;
                startY = y;

                // A run that goes on begins here; a run of one is drawn when it ends.
                if (i + 1 < count && !double.IsNaN(history.At(series, i + 1)))
                {
                    // The look-ahead decides whether to begin the run now. A last sample that
                    // starts a run fails it and is left for the closing NaN step to draw.
                    sink.BeginRun(XOf(i), y, baseline);
                }
            }
            else
            {
                // Each further defined sample extends the current run.
                sink.LineTo(XOf(i), y);
            }
        }
    }

    /// <summary>
    /// The bar of the share of the processors that was busy: a hatched band for the
    /// fraction Selsarel used and a hatched band beside it for what the other
    /// programs used, the gap being what they did not use, every dimension a whole
    /// device pixel at the scale <paramref name="scale"/>.  With no measurement yet
    /// <paramref name="share"/> is <see langword="null"/> and the whole of the Inner
    /// border is the empty bar.
    /// </summary>
    public static ShareBarPlan PlanShare(
        double width,
        double height,
        double scale,
        CpuShare? share,
        MeterMetrics? metrics = null)
    {
        var drawing = metrics ?? MeterMetrics.Default;
        var s = double.IsFinite(scale) && scale > 0 ? scale : 1d;

        // Whole pixels, so that the fraction of the width the bar uses is computed once
        // and exactly; the rounded end falls inside the box however full the bar is.
        var total = double.IsFinite(width) && width > 0 ? Round(width * s) : 0L;
        // A width or height that is NaN, infinite or not positive becomes zero pixels, which gives
        // empty rectangles.
        var totalHeight = double.IsFinite(height) && height > 0 ? Round(height * s) : 0L;

        // The padding is at least one pixel, and the inner width and height never drop below zero
        // when the bar is narrower than two paddings.
        var pad = Math.Max(1L, Round(drawing.Edge * s));
        var innerWidth = Math.Max(0L, total - (2L * pad));
        var innerHeight = Math.Max(0L, totalHeight - (2L * pad));

        // The Outer border and the box the inner one is inset from, in DIPs.
        var box = new MeterRect(0, 0, total / s, totalHeight / s);
        var inner = new MeterRect(pad / s, pad / s, innerWidth / s, innerHeight / s);

        // The widths, counted from the Inner border's left edge, whole pixels:
        // everything Selsarel used and then, including that, everything the
        // machine's processes used.
        var selsarelWidth = 0L;
        var busy = 0L;

        if (share is not null)
        {
            // With an inner width of 100 pixels, Selsarel at 0.25 and other programs at 0.4,
            // selsarelWidth is 25 and busy is round(0.65 × 100) = 65, so the other band is 40 pixels
            // wide. NaN shares count as zero, and a sum above 1 fills the bar.
            selsarelWidth = Round(Clamp01(share.Selsarel) * innerWidth);

            // The total of the two is clamped up to the Selsarel's, whatever either was
            // measured at, so that a degenerate measurement never turns the other
            // programs' band into a negative one.
            busy = Math.Max(selsarelWidth, Round(Clamp01(share.Selsarel + share.OtherPrograms) * innerWidth));
        }

        // The two bands side by side, each the Inner border's full height.
        var selsarel = new MeterRect(inner.X, inner.Y, selsarelWidth / s, inner.Height);
        // The other band starts at the pixel where the Selsarel band ends, so the two meet with no
        // rounding seam.
        var other = new MeterRect((pad + selsarelWidth) / s, inner.Y, (busy - selsarelWidth) / s, inner.Height);

        // The hatch pitch in whole pixels, at least two so the lines never merge; the
        // lines themselves at least one pixel thick.
        var spacing = Math.Max(2L, Round(drawing.HatchSpacing * s));
        // At scale 1.25 the line is round(1.25) = 1 pixel, or 0.8 DIPs, and the pitch is round(5)
        // = 5 pixels, or 4 DIPs.
        var thickness = Math.Max(1L, Round(s));

        return new(box, inner, selsarel, other,
            LineThickness: thickness / s, HatchSpacing: spacing / s, Scale: s);
    }

    /// <summary>
    /// Midpoints round away from zero, so 1.5 gives 2 and 2.5 gives 3; ShareBarPlan uses the same
    /// rounding to turn DIPs back into the pixels they came from.
    /// </summary>
    internal static long Round(double value) => (long)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// NaN maps to 0 instead of being passed to Math.Clamp.
    /// </summary>
    private static double Clamp01(double value) =>
        double.IsNaN(value) ? 0d : Math.Clamp(value, 0d, 1d);

    // A border lives in its cell's edge; the content box is the rest, inset by the
    // edge on all four sides.
    private static MeterCell MakeCell(
        int processor, long x, long y, long width, long height, long edge, double s)
    {
        // The content box shrinks by the edge on every side and is empty, not negative, when the
        // cell is narrower than two edges; a 52 pixel cell with a 2 pixel edge gets 48.
        long innerWidth = Math.Max(0L, width - (2L * edge));
        long innerHeight = Math.Max(0L, height - (2L * edge));

        return new(
            processor,
            new(x / s, y / s, width / s, height / s),
            new((x + edge) / s, (y + edge) / s, innerWidth / s, innerHeight / s));
    }
}
