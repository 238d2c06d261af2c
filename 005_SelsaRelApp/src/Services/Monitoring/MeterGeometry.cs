/*
 * Holds the meter's drawing constants in device independent points, and the immutable MeterPlan
 * that MeterLayout.Plan builds for one frame. When no metrics are passed, MeterLayout reads the
 * defaults through MeterMetrics.Default. A plan carries its cells already in DIPs, together with
 * the grid's counts, nominal cell size and gap. It works out the guideline coordinates once, from
 * its own cells, when it is constructed, so they always match the cells it holds.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelsaRel.App.Services.Monitoring;

/// <summary>The drawing constants of the meter view, in device independent points.</summary>
public sealed record MeterMetrics
{
    /// <summary>The gap between the cells of a normal grid.</summary>
    public double CellGap { get; init; } = 4d;

    /// <summary>A normal cell must be at least this large to have room for a digit.</summary>
    public double RoomyCell { get; init; } = 32d;

    /// <summary>The gap between the cells of a small grid.</summary>
    public double SmallCellGap { get; init; } = 2d;

    /// <summary>A small cell must be at least this large to have room for a digit.</summary>
    public double SmallCell { get; init; } = 16d;

    /// <summary>The gap between the cells once even a small cell no longer fits.</summary>
    public double TinyCellGap { get; init; } = 1d;

    /// <summary>The padding of the meter view.</summary>
    public double Edge { get; init; } = 1d;

    /// <summary>The spacing of the hatch lines of the share bar.</summary>
    public double HatchSpacing { get; init; } = 4d;

    /// <summary>The production drawing constants.</summary>
    public static MeterMetrics Default { get; } = new();
}

/// <summary>What the processor meter draws this frame.</summary>
public sealed class MeterPlan
{
    /// <summary>
    /// Internal, so plans come only from code in this assembly such as MeterLayout.Plan; the cell
    /// list passed in is kept as the same reference.
    /// </summary>
    internal MeterPlan(
        MeterMode mode,
        IReadOnlyList<MeterCell> cells,
        double width,
        double height,
        int rows,
        int columns,
        double cellWidth,
        double cellHeight,
        double gap,
        double scale)
    {
        Mode = mode;
        Cells = cells;
        Width = width;
        Height = height;
        Rows = rows;
        Columns = columns;
        CellWidth = cellWidth;
        CellHeight = cellHeight;
        Gap = gap;
        Scale = scale;

        // Each cell gives its left and right edge, Distinct drops the edges shared by cells in the
        // same column, and Order sorts them ascending. A grid of four columns with gaps therefore
        // yields eight values, and a plan with no cells an empty array. MeterLayout places cells
        // on whole device pixels divided by the scale, so these values fall on pixel boundaries.
        GuidelinesX = cells
            .SelectMany(static c => new[] { c.Outer.X, c.Outer.Right })
            .Distinct().Order().ToArray();
        // The same for the top and bottom edges, one pair per row.
        GuidelinesY = cells
            .SelectMany(static c => new[] { c.Outer.Y, c.Outer.Bottom })
            .Distinct().Order().ToArray();
    }

    /// <summary>What the meter shows.</summary>
    public MeterMode Mode { get; }

    /// <summary>One cell per drawn series, already in the canvas's DIPs.</summary>
    public IReadOnlyList<MeterCell> Cells { get; }

    /// <summary>The width of the plot in DIPs.</summary>
    public double Width { get; }

    /// <summary>The canvas height in DIPs, the plot being square.</summary>
    public double Height { get; }

    /// <summary>The number of rows of the grid.</summary>
    public int Rows { get; }

    /// <summary>The number of columns of the grid.</summary>
    public int Columns { get; }

    /// <summary>The nominal width of a cell, for the engine's cached geometry.</summary>
    public double CellWidth { get; }

    /// <summary>The nominal height of a cell, for the engine's cached geometry.</summary>
    public double CellHeight { get; }

    /// <summary>The gap between the cells, for the engine's cached geometry.</summary>
    public double Gap { get; }

    /// <summary>The content scale the plan was laid out at.</summary>
    public double Scale { get; }

    /// <summary>
    /// The x coordinates the cells' borders stand on, for WPF to align its strokes
    /// to whole device pixels.
    /// </summary>
    public IReadOnlyList<double> GuidelinesX { get; }

    /// <summary>
    /// The y coordinates the cells' borders stand on, for WPF to align its strokes
    /// to whole device pixels.
    /// </summary>
    public IReadOnlyList<double> GuidelinesY { get; }
}
