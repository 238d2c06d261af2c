/*
 * Places stamps in the frame a reader sees: the page box turned by the page's rotation, so a
 * 612 × 792 box rotated a quarter turn is seen as 792 wide and 612 high. Place and Fits work in
 * that frame; MatrixAt maps a point of it back into page space together with the turn that keeps
 * text upright there. The engine's rotation turns the page clockwise, so for one quarter turn the
 * seen point (u, v) is the page point (Right − v, Bottom + u).
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Pdf;

/// <summary>Lays stamps out on one page as it is seen: its box turned by its rotation.</summary>
internal sealed class StampLayout
{
    private readonly float _left;
    private readonly float _bottom;
    private readonly float _right;
    private readonly float _top;
    private readonly int _rotation;

    /// <param name="rotation">Clockwise quarter turns the page is shown with, 0 to 3.</param>
    public StampLayout(float left, float bottom, float right, float top, int rotation)
    {
        _left = left;
        _bottom = bottom;
        _right = right;
        _top = top;
        _rotation = (rotation % 4 + 4) % 4;
    }

    /// <summary>Width of the page as seen.</summary>
    public double Width => _rotation % 2 == 0 ? _right - _left : _top - _bottom;

    /// <summary>Height of the page as seen.</summary>
    public double Height => _rotation % 2 == 0 ? _top - _bottom : _right - _left;

    /// <summary>The lower-left corner, in the seen frame, of a box of this size at <paramref name="position"/>, <paramref name="margin"/> in from the edges.</summary>
    public (double Left, double Bottom) Place(StampPosition position, double width, double height, float margin)
    {
        double left = position switch
        {
            StampPosition.TopLeft or StampPosition.BottomLeft => margin,
            StampPosition.TopCenter or StampPosition.BottomCenter => (Width - width) / 2,
            _ => Width - margin - width,
        };
        double bottom = position is StampPosition.TopLeft or StampPosition.TopCenter or StampPosition.TopRight
            ? Height - margin - height
            : margin;
        return (left, bottom);
    }

    /// <summary>Whether the box lies wholly on the page.</summary>
    public bool Fits(double left, double bottom, double width, double height) =>
        left >= 0 && bottom >= 0 && left + width <= Width && bottom + height <= Height;

    /// <summary>
    /// The matrix [a b c d e f] that draws an upright object whose origin is at the seen point
    /// (<paramref name="u"/>, <paramref name="v"/>).
    /// </summary>
    public (double, double, double, double, double, double) MatrixAt(double u, double v) => _rotation switch
    {
        1 => (0, 1, -1, 0, _right - v, _bottom + u),
        2 => (-1, 0, 0, -1, _right - u, _top - v),
        3 => (0, -1, 1, 0, _left + v, _top - u),
        _ => (1, 0, 0, 1, _left + u, _bottom + v),
    };
}
