/*
 * Lays out a document map in rows. Pack turns the attachment count of each filmstrip into the
 * index of the first document of each row. RowOf maps a document back to its row with a binary
 * search over those starts. FitRow and GapOf give a renderer the padding, indent and kind of gap
 * for the tiles in a row. All distances come from MapMetrics, and Pack and Capacity use the same
 * tile-plus-gap width, n tiles taking n times the tile width plus n minus one gaps.
 */
namespace SelsaRel.App.Services;

/// <summary>
/// Packs one filmstrip of documents into rows.
///
/// A row is never wider than the host: as many tiles are packed as fit, and the next one -- whether
/// the same filmstrip's next attachment or the next filmstrip's first document -- starts a new row.
///
/// A filmstrip that fits in <c>n * TileWidth + (n - 1) * AttachmentGap</c> occupies exactly one row.
/// </summary>
public static class DocumentMapLayout
{
    /// <summary>
    /// Packs the wrapping filmstrips into rows and returns each row's first document.
    ///
    /// Filmstrips share a row, separated by the <see cref="MapMetrics.FamilyGap"/>, while the whole
    /// next filmstrip still fits; otherwise it starts a new row, and whatever of it does not fit
    /// continues on rows indented by the <see cref="MapMetrics.ContinuationIndent"/>.
    /// </summary>
    /// <param name="familyDocumentCounts">
    /// The number of attachments of each filmstrip, in order. A filmstrip with no attachments
    /// contributes no document.
    /// </param>
    /// <param name="width">
    /// The map's width within its host scroll viewport, in pixels. A non-finite width leaves no
    /// usable room, so every document gets a row of its own.
    /// </param>
    /// <param name="metrics">The distances; the width of the list is the sum of its tiles' and gaps'.</param>
    /// <returns>
    /// For each row, the index of the document under its first tile, ascending, beginning at zero.
    /// </returns>
    public static int[] Pack(ReadOnlySpan<int> familyDocumentCounts, double width, MapMetrics metrics)
    {
        var starts = new List<int>();
        // The padding on both sides is taken off the width first; a non-finite width leaves 0, so
        // Capacity gives 1 and every document starts its own row.
        var usable = double.IsFinite(width) ? width - 2 * metrics.RowPadding : 0;
        var tile = metrics.TileWidth;
        var index = 0;
        var rowExtent = double.NaN;     // NaN: the row is still empty.
        foreach (var count in familyDocumentCounts)
        {
            if (count <= 0)
            {
                continue;
            }
            var widthOfRun = (double)count * tile + (count - 1) * metrics.AttachmentGap;
            // A filmstrip joins the current row only when all of it fits, and this also applies
            // after an indented continuation row. For example, with thumbnails on a 600-pixel map
            // (576 usable), a continuation row of 264 takes a 2-document filmstrip: 264 + 28 + 252
            // = 544.
            if (!double.IsNaN(rowExtent) && rowExtent + metrics.FamilyGap + widthOfRun <= usable + Tolerance)
            {
                rowExtent += metrics.FamilyGap + widthOfRun;
                index += count;
                continue;
            }

            // A new row; whatever of the filmstrip does not fit continues on indented rows.
            starts.Add(index);
            // For example, 576 usable pixels hold 4 thumbnails: floor((576 + 12) / 132) = 4,
            // giving an extent of 516. A filmstrip of 6 puts its last 2 on a continuation row
            // starting at index + 4.
            var first = Math.Min(count, Capacity(usable, 0, tile, metrics.AttachmentGap));
            rowExtent = (double)first * tile + (first - 1) * metrics.AttachmentGap;
            while (first < count)
            {
                starts.Add(index + first);
                // Continuation rows lose the indent from their room; with 576 usable pixels and an
                // indent of 12, that still leaves room for 4 thumbnails.
                var taken = Math.Min(count - first, Capacity(usable, metrics.ContinuationIndent, tile, metrics.AttachmentGap));
                rowExtent = metrics.ContinuationIndent + (double)taken * tile + (taken - 1) * metrics.AttachmentGap;
                first += taken;
            }
            index += count;
        }
        // The starts rise strictly, because each row adds at least one document. RowOf's binary
        // search depends on this order.
        return [.. starts];
    }

    /// <summary>The row containing <paramref name="document"/>, from the result of <see cref="Pack"/>; -1 if there is none.</summary>
    public static int RowOf(int[] rowStarts, int document)
    {
        ArgumentNullException.ThrowIfNull(rowStarts);
        if (rowStarts.Length == 0 || document < 0)
        {
            return -1;
        }
        // When the document is not a row start, the complement of the result is the first larger
        // start, and the row before it holds the document. For example, with starts [0, 4, 6],
        // document 5 maps to row 1. A document past the last start maps to the last row.
        var found = Array.BinarySearch(rowStarts, document);
        return found >= 0 ? found : Math.Max(0, ~found - 1);
    }

    /// <summary>
    /// The leading space of one row and the extra indent of its first tile.
    ///
    /// A non-finite width, or one with room for the tile, its indent and the padding on both sides,
    /// keeps the full padding and indent. A narrower row shrinks the indent first and then splits
    /// what is left on both sides of the tile. A tile wider than the panel has no slack and the row scrolls.
    /// </summary>
    /// <param name="width">The panel width in pixels; a non-finite width needs no spreading.</param>
    /// <param name="metrics">The distances.</param>
    /// <param name="continuation">Whether the first tile carries its filmstrip's wrap indent.</param>
    /// <returns>The space and the indent, in pixels.</returns>
    public static (double Space, double Indent) FitRow(double width, MapMetrics metrics, bool continuation)
    {
        var indent = continuation ? metrics.ContinuationIndent : 0;
        // For example, a thumbnail continuation row needs 120 + 12 + 24 = 156 pixels for full
        // padding and indent.
        if (!double.IsFinite(width) || width + Tolerance >= metrics.TileWidth + indent + 2 * metrics.RowPadding)
        {
            return (metrics.RowPadding, indent);
        }
        var usable = Math.Max(0, width - metrics.TileWidth);
        // At 150 pixels, usable is 30, the indent stays 12 and the space becomes 9. At 125, usable
        // is 5, the indent becomes 3 and the space 1. At 120 or less, both are 0.
        indent = Math.Min(indent, Math.Max(0, usable - 2));
        return (Math.Min(metrics.RowPadding, (usable - indent) / 2), indent);
    }

    /// <summary>What separates two tiles, from their positions alone.</summary>
    /// <param name="familyStart">Whether the later tile is its filmstrip's first document.</param>
    /// <param name="firstInRow">Whether the later tile starts its row, indented or not.</param>
    public static TileGap GapOf(bool familyStart, bool firstInRow) => (familyStart, firstInRow) switch
    {
        (false, false) => TileGap.Attachment,
        (false, true) => TileGap.Continuation,
        (true, false) => TileGap.Family,
        (true, true) => TileGap.None,
    };

    // How many tiles still fit right of <paramref name="indent"/> in <paramref name="usable"/> pixels:
    // the largest n with n * tile + (n - 1) * gap <= usable - indent, floored so a tile always fits.
    // The small tolerance keeps a row that fits exactly from losing its last tile to a rounding.
    private static int Capacity(double usable, double indent, double tile, double gap)
    {
        var extent = usable - indent + Tolerance;
        // Never returns less than 1, so a tile wider than the row still takes a row of its own and
        // Pack always makes progress.
        return extent < tile ? 1 : Math.Max(1, (int)Math.Floor((extent + gap) / (tile + gap)));
    }

    /// <summary>Absorbs rounding between widths computed independently; far finer than one pixel.</summary>
    private const double Tolerance = 1e-6;
}
