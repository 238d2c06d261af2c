using SelsaRel.App.Services;

namespace SelsaRel.Tests.App;

/// <summary>The document map's packing state, as the map view model drives it on content and width changes.</summary>
public sealed class DocumentMapStateTests
{
    [Fact]
    public void UpdateRepacksOnWidthAndRebindsOnlyOnContent()
    {
        var state = new DocumentMapState();
        var index = new object();
        var metrics = MapMetrics.Thumbnails;
        int[] families = [6, 4];
        state.SetActive(true);
        // 600 pixels hold four thumbnails a row: the six-document filmstrip wraps, and the next
        // filmstrip of four doesn't fit beside the two that carried over.
        state.SetWidth(600);

        Assert.Equal(MapRefresh.Repacked, state.Update(index, 10, families, metrics, contentChanged: true));
        Assert.Equal([0, 4, 6], state.RowStarts);
        Assert.False(state.IsDirty);
        Assert.Equal(MapRefresh.None, state.Update(index, 10, families, metrics, contentChanged: false));
        Assert.Equal(MapRefresh.Rebind, state.Update(index, 10, families, metrics, contentChanged: true));

        // Wide enough for everything in one row.
        state.SetWidth(2000);
        Assert.Equal(MapRefresh.Repacked, state.Update(index, 10, families, metrics, contentChanged: false));
        Assert.Equal([0], state.RowStarts);
        Assert.Equal((0, 10), state.RangeOf(0));

        state.Detach();
        Assert.Equal(MapRefresh.None, state.Update(new object(), 1, [1], metrics, contentChanged: true));
    }
}
