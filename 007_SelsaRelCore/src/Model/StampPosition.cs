namespace SelsaRel.Core.Model;

/// <summary>Where on the page a stamp is drawn.</summary>
public enum StampPosition
{
    BottomRight = 0,
    BottomCenter,
    BottomLeft,
    TopRight,
    TopCenter,
    TopLeft,
}
