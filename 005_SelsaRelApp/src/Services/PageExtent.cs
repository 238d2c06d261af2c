namespace SelsaRel.App.Services;

/// <summary>The unit PDF page sizes come in.</summary>
public static class PageExtent
{
    /// <summary>PDF points per inch: a page size in points times 96 over this is its size in device-independent pixels at 100 %.</summary>
    public const double PointsPerInch = 72.0;
}
