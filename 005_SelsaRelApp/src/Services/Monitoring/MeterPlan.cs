/*
 * Plain value types for the per-processor meter layout: a rectangle with derived edges and an
 * emptiness test, and a cell pairing a processor index with its outer and plot rectangles.
 */
namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// A rectangle in the meter's own units, with none of the windowing types,
/// so the layout arithmetic can be stated and checked on its own.
/// </summary>
public readonly record struct MeterRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

/// <summary>
/// One processor's graph rectangle, and the plot area inside it.
/// </summary>
public readonly record struct MeterCell(int Processor, MeterRect Outer, MeterRect Inner);
