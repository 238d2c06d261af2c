/*
 * Holds the document map's layout and position state and tells the caller when a rebuild is
 * needed, without doing the rebuild itself. An inactive state records that it is obsolete in
 * IsDirty, and SetActive and Invalidate report through their return values when an active state
 * must rebuild. RowStarts maps each display row to its first document, and RowOf, RangeOf and
 * SyncCurrent translate between documents and rows through it. Detach is one-way: after it, every
 * mutating method returns its "nothing to do" value.
 */
namespace SelsaRel.App.Services;

/// <summary>Derived state for the document map.</summary>
public sealed class DocumentMapState
{
    private object? _packedIndex;
    private MapMetrics? _packedMetrics;
    /// <summary>
    /// Document count that closes the last row's range in RangeOf.
    /// </summary>
    private int _packedDocumentCount;
    private ((double, double), (double, double)) _packedFit;
    /// <summary>
    /// Width passed to the layout by FitRow, NaN until a packed width is stored.
    /// </summary>
    private double _packedWidth = double.NaN;

    /// <summary>Gets whether the map is currently active.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Gets whether this state has been detached and ignores further updates.</summary>
    public bool IsDetached { get; private set; }

    /// <summary>Gets the first document index for each display row.</summary>
    public int[] RowStarts { get; private set; } = [];

    /// <summary>Gets the viewport width, or NaN before one is set.</summary>
    public double Width { get; private set; } = double.NaN;

    /// <summary>Gets the effective current document, or -1 when no document is current.</summary>
    public int CurrentDocument { get; private set; } = -1;

    /// <summary>Gets whether this resident state was marked obsolete while inactive.</summary>
    public bool IsDirty { get; private set; } = true;

    /// <summary>Sets the active flag; returns whether an activated state needs a rebuild.</summary>
    public bool SetActive(bool active)
    {
        // A detached state leaves IsActive unchanged and never asks for a rebuild.
        if (IsDetached)
            return false;
        IsActive = active;
        // Deactivating always returns false. IsDirty is not cleared here, so activating a dirty
        // state keeps returning true until something else resets it.
        return active && IsDirty;
    }

    /// <summary>Marks the state obsolete; returns whether an active state must rebuild now.</summary>
    public bool Invalidate()
    {
        if (IsDetached)
            return false;
        // An active state leaves IsDirty alone, because a true result means the caller rebuilds
        // immediately.
        if (IsActive)
            return true;
        IsDirty = true;
        return false;
    }

    /// <summary>Sets the viewport width when it is finite and positive.</summary>
    public bool SetWidth(double width)
    {
        // NaN, infinities, zero and negative widths are rejected, so Width stays NaN or keeps its
        // last accepted value.
        if (IsDetached || !double.IsFinite(width) || width <= 0d)
            return false;
        Width = width;
        return true;
    }

    /// <summary>
    /// Packs the documents into rows for the current width, and returns what the rows need:
    /// nothing when the index, count, metrics and width are those already packed and the content
    /// is unchanged, a rebind when the rows stay but what they show changed, or a repack.
    /// </summary>
    public MapRefresh Update(object index, int documentCount, IReadOnlyList<int> familySizes, MapMetrics metrics, bool contentChanged)
    {
        if (IsDetached)
            return MapRefresh.None;
        IsDirty = false;
        // NaN widths compare equal here, so an unmeasured map doesn't repack on every call.
        bool samePacking = ReferenceEquals(index, _packedIndex) && _packedMetrics == metrics
            && _packedDocumentCount == documentCount && _packedWidth.Equals(Width);
        if (samePacking)
            return contentChanged ? MapRefresh.Rebind : MapRefresh.None;

        var starts = DocumentMapLayout.Pack([.. familySizes], Width, metrics);
        var fit = (DocumentMapLayout.FitRow(Width, metrics, false), DocumentMapLayout.FitRow(Width, metrics, true));
        bool repacked = documentCount != _packedDocumentCount || !starts.AsSpan().SequenceEqual(RowStarts);
        bool rebind = contentChanged || fit != _packedFit || _packedMetrics != metrics || !ReferenceEquals(index, _packedIndex);
        (_packedIndex, _packedMetrics, _packedDocumentCount, _packedWidth, _packedFit) = (index, metrics, documentCount, Width, fit);
        RowStarts = starts;
        return repacked ? MapRefresh.Repacked : rebind ? MapRefresh.Rebind : MapRefresh.None;
    }

    /// <summary>Fits a row to the packed width.</summary>
    public (double, double) FitRow(MapMetrics metrics, bool continuation)
        => DocumentMapLayout.FitRow(_packedWidth, metrics, continuation);

    /// <summary>Updates the current document; returns its row, or -1 when nothing changed.</summary>
    public int SyncCurrent(int document, bool force, out int previous)
    {
        // previous is set before the early returns, so callers see the old current document even
        // when -1 is returned.
        previous = CurrentDocument;
        if (IsDetached || !IsActive)
            return -1;
        // force re-reports the row of an unchanged document.
        if (document == CurrentDocument && !force)
            return -1;
        CurrentDocument = document;
        // A negative document is still stored as current, but RowOf returns -1 for it.
        return RowOf(document);
    }

    /// <summary>Gets the row containing a document, or -1 when outside the layout.</summary>
    public int RowOf(int document)
        => document >= 0 ? DocumentMapLayout.RowOf(RowStarts, document) : -1;

    /// <summary>Gets the half-open document range for a row.</summary>
    public (int First, int Limit) RangeOf(int row)
    {
        // Rows outside RowStarts give the empty range (0, 0).
        if (row < 0 || row >= RowStarts.Length)
            return (0, 0);
        // Example: with RowStarts [0, 4, 9] and a packed count of 12, row 1 gives (4, 9) and row 2
        // gives (9, 12).
        var limit = row + 1 < RowStarts.Length ? RowStarts[row + 1] : _packedDocumentCount;
        return (RowStarts[row], limit);
    }

    /// <summary>Detaches this state so that it ignores further updates.</summary>
    public void Detach() => IsDetached = true;
}
