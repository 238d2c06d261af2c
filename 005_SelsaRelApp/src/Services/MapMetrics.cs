namespace SelsaRel.App.Services;

/// <summary>The distances, in device-independent pixels, of a document map.</summary>
public readonly record struct MapMetrics(
    double TileWidth,
    double AttachmentGap = 12,
    double FamilyGap = 28,
    double ContinuationIndent = 12,
    double RowPadding = 12)
{
    /// <summary>The geometry of a thumbnail map.</summary>
    public static MapMetrics Thumbnails { get; } = new(120);

    /// <summary>The geometry of a diagram map.</summary>
    public static MapMetrics Diagram { get; } = new(176);

    /// <summary>The width of the gap after a tile of the given kind.</summary>
    public double GapWidth(TileGap gap) => gap switch
    {
        TileGap.Family => FamilyGap,
        TileGap.Attachment => AttachmentGap,
        TileGap.Continuation => ContinuationIndent,
        _ => 0,
    };
}
