/*
 * Holds one packed row of the document map and builds or drops its tiles as the view realizes or
 * unrealizes it. The row stores only its index and reads its document range from the map's RangeOf
 * on every access. A repack therefore changes what an existing row shows without creating a new
 * row object. OnRealized registers the row with the map before building, and Refresh rebuilds only
 * realized rows. Tile objects are reused column by column. TileFor finds a document's tile by its
 * offset from the row's first document.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Unitization;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// One packed map row. Its <see cref="Tiles"/> exist only while it is realized; an off-screen
/// row keeps only its index and reads its document range from the map.
/// </summary>
public sealed class DocumentMapRowViewModel : ObservableObject, IRealizable
{
    private readonly DocumentMapViewModel _map;
    private bool _realized;

    public DocumentMapRowViewModel(DocumentMapViewModel map, int rowIndex)
    {
        _map = map;
        RowIndex = rowIndex;
    }

    /// <summary>This row's place in the arrangement.</summary>
    public int RowIndex { get; }

    public bool IsDiagram => _map.IsDiagram;

    public double RowHeight => _map.RowHeight;

    /// <summary>
    /// The horizontal slack this row leaves on each side, from the map's fit for a row that
    /// starts with a family or continues one.
    /// </summary>
    public Thickness Padding
    {
        get
        {
            var (first, end) = _map.RangeOf(RowIndex);
            var documents = _map.Context.Index.Documents;
            // A row counts as a continuation when it is non-empty and its first document is an
            // attachment. The bounds check keeps a range that runs past the index from throwing.
            var continuation = end > first && first < documents.Count && documents[first].IsAttachment;
            var (side, _) = _map.FitRow(continuation);
            return new Thickness(side, 0, side, 0);
        }
    }

    public ObservableCollection<DocumentMapTileViewModel> Tiles { get; } = new();

    /// <summary>Whether the row's tiles are built.</summary>
    public bool IsRealized => _realized;

    public void OnRealized()
    {
        // The flag is set and the map told before Build, so TileFor and the map's realized-row set
        // already include this row while its tiles are made.
        _realized = true;
        _map.OnRowRealized(this);
        Build();
    }

    /// <summary>Release the row's tiles, along with their thumbnail tasks.</summary>
    public void OnUnrealized()
    {
        _realized = false;
        _map.OnRowUnrealized(this);
        Release();
    }

    /// <summary>Rebind the realized tiles after a recompute re-packing the rows in place.</summary>
    public void Refresh()
    {
        if (!_realized)
        {
            return;
        }

        Build();
        // An empty property name notifies every binding at once, so Padding and the row's text
        // recompute for the new range.
        OnPropertyChanged(string.Empty);
    }

    public void Release()
    {
        // Each tile is released before the collection is cleared, so its thumbnail work is
        // cancelled and not left running for a dropped tile.
        foreach (var tile in Tiles)
        {
            tile.Release();
        }

        Tiles.Clear();
    }

    /// <summary>The realized tile for a document, or null.</summary>
    internal DocumentMapTileViewModel? TileFor(int document)
    {
        if (!_realized)
        {
            return null;
        }

        var (first, _) = _map.RangeOf(RowIndex);
        // Tiles sit at column = document - first; with first 40, document 42 maps to column 2. The
        // DocumentIndex check rejects a tile whose document no longer matches that column.
        var column = document - first;
        return column >= 0 && column < Tiles.Count && Tiles[column].DocumentIndex == document
            ? Tiles[column]
            : null;
    }

    public override string ToString()
    {
        var (first, end) = _map.RangeOf(RowIndex);
        // End is exclusive: first 40 and end 41 gives "Document 41", first 40 and end 43 gives
        // "Documents 41 to 43", and an empty range falls back to the one-based row number.
        return end <= first
            ? $"Row {SessionContext.Number(RowIndex + 1)}"
            : end - first == 1
                ? $"Document {SessionContext.Number(first + 1)}"
                : $"Documents {SessionContext.Number(first + 1)} to {SessionContext.Number(end)}";
    }

    /// <summary>
    /// Existing tiles are repointed at the row's documents; surplus tiles are released and
    /// missing ones added.
    /// </summary>
    private void Build()
    {
        var (first, end) = _map.RangeOf(RowIndex);
        // Clamped at zero so an empty or inverted range yields no tiles.
        var width = Math.Max(0, end - first);
        // Surplus tiles come off the end, each released first so its thumbnail request is
        // cancelled.
        while (Tiles.Count > width)
        {
            Tiles[^1].Release();
            Tiles.RemoveAt(Tiles.Count - 1);
        }

        for (var column = 0; column < width; column++)
        {
            if (column < Tiles.Count)
            {
                // Existing tile objects are repointed instead of replaced, which keeps the view's
                // bound elements and reissues their thumbnail request.
                Tiles[column].Repoint(first + column, column == 0, RowIndex, column);
                continue;
            }

            Tiles.Add(new DocumentMapTileViewModel(_map, first + column, firstInRow: column == 0, RowIndex, column));
        }
    }
}
