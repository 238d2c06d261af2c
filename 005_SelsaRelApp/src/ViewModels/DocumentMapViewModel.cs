/*
 * Owns the document map's rows and feeds them from session events. Activation, width changes,
 * density changes and record edits all reach Update, which asks the shared DocumentMapState how
 * much to refresh. A repack resizes Rows and raises Repacked, and any refresh rebinds every
 * realized row in place. Rows report realization through OnRowRealized and OnRowUnrealized. That
 * set is what gets refreshed, re-asked for thumbnails and released on Detach. Width changes are
 * coalesced on the dispatcher at background priority. After Detach, SetActive, SetDensity,
 * RefreshThumbnails, GoTo and EnsureThumbnail stop early.
 */
using System.Collections;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Persistence;
using SelsaRel.Core.Unitization;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// The document map: a wrapping grid of document tiles, shared by every mode. Thumbnail mode
/// loads page renders through <see cref="MapThumbnailLoader"/>; diagram mode loads none.
/// <para>
/// Rows are the realization unit: <see cref="Rows"/> holds a <see cref="DocumentMapRowViewModel"/>
/// for every packed row, each of which builds its <see cref="DocumentMapTileViewModel"/> tiles
/// only while it is realized.
/// </para>
/// </summary>
public sealed partial class DocumentMapViewModel : ObservableObject
{
    public const double ThumbnailRowHeight = 208d;
    public const double DiagramRowHeight = 60d;

    private readonly SessionContext _context;
    private readonly Action<int> _navigate;
    private readonly CoalescedAction _applyWidth;
    /// <summary>
    /// The rows the view currently has realized; only these are refreshed, re-asked for thumbnails
    /// or released.
    /// </summary>
    private readonly HashSet<DocumentMapRowViewModel> _realized = [];
    private readonly DocumentMapState _state = new();
    /// <summary>
    /// The index the footer was last computed from, compared by reference so the summary is rebuilt
    /// only for a new index object.
    /// </summary>
    private UnitizationIndex? _summarized;

    public DocumentMapViewModel(SessionContext context, MapDensity density, Action<int> navigate)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _navigate = navigate ?? throw new ArgumentNullException(nameof(navigate));
        Density = density;
        // Both the width coalescer and the thumbnail loader use the constructing thread's
        // dispatcher.
        var dispatcher = Dispatcher.CurrentDispatcher;
        _applyWidth = new(dispatcher, DispatcherPriority.Background, ApplyWidth);
        Loader = new(context, dispatcher);
        SummaryText = "";
        // Built once, with whatever shortcut is bound at construction.
        EmptyText =
            $"No documents: every page is excluded. Press {KeyOr("ToggleExclude", "E")} on a page to include it.";
    }

    /// <summary>Every packed row, whether or not it is realized.</summary>
    public RowCollection<DocumentMapRowViewModel> Rows { get; } = new();

    /// <summary>Raised after a recompute repacks the rows.</summary>
    public event EventHandler? Repacked;

    public SessionContext Context => _context;

    /// <summary>The background thumbnail loader.</summary>
    public MapThumbnailLoader Loader { get; }

    public MapDensity Density { get; private set; }

    public bool IsDiagram => Density == MapDensity.Diagram;

    public double RowHeight => IsDiagram ? DiagramRowHeight : ThumbnailRowHeight;

    public MapMetrics Metrics => IsDiagram ? MapMetrics.Diagram : MapMetrics.Thumbnails;

    /// <summary>The document the reader is on.</summary>
    public int CurrentDocument => _state.CurrentDocument;

    /// <summary>The footer line: "12 FAMILIES · 60 DOCUMENTS · 1 ATTACHMENT".</summary>
    [ObservableProperty]
    public partial string SummaryText { get; private set; }

    /// <summary>True when the index has no documents, so the map draws its empty-state message.</summary>
    [ObservableProperty]
    public partial bool IsEmpty { get; private set; }

    public string EmptyText { get; }

    /// <summary>Show or hide the map; activation may recompute it.</summary>
    public void SetActive(bool active)
    {
        if (_state.IsDetached)
        {
            return;
        }

        // Update runs only when the state reports that this change of activation needs a
        // recompute.
        if (_state.SetActive(active))
        {
            Update(contentChanged: true);
        }

        // Thumbnails load only while the map is shown in thumbnail mode.
        Loader.SetEnabled(active && !IsDiagram);
    }

    /// <summary>The viewport width changed: schedule a coalesced repack.</summary>
    public void SetViewportWidth(double width)
    {
        if (_state.SetWidth(width))
        {
            // Repeated width changes before the background callback runs collapse into one
            // ApplyWidth.
            _applyWidth.Schedule();
        }
    }

    /// <summary>
    /// The toggle. Setting the current density is a no-op.
    /// </summary>
    public void SetDensity(MapDensity density)
    {
        if (_state.IsDetached || Density == density)
        {
            return;
        }

        Density = density;
        // Density is a plain property, so it and every value derived from it are notified by hand.
        OnPropertyChanged(nameof(Density));
        OnPropertyChanged(nameof(IsDiagram));
        OnPropertyChanged(nameof(RowHeight));
        OnPropertyChanged(nameof(Metrics));

        // Thumbnails load only while the map is active in thumbnail mode.
        Loader.SetEnabled(_state.IsActive && !IsDiagram);

        // The metrics changed, so the rows are repacked.
        if (_state.Invalidate())
        {
            Update(contentChanged: true);
        }
    }

    /// <summary>Pass a quiet break on to the loader.</summary>
    public void BreakQuiet() => Loader.BreakQuiet();

    /// <summary>
    /// The map scrolled: tell the loader where the viewport now is.
    /// </summary>
    public void OnScrolled(double centreRow)
    {
        // The loader learns the new centre before its quiet period is broken.
        Loader.SetViewportCentre(centreRow);
        Loader.BreakQuiet();
    }

    /// <summary>
    /// Re-ask every realized tile for its thumbnail.
    /// </summary>
    public void RefreshThumbnails()
    {
        if (_state.IsDetached)
        {
            return;
        }

        // Iterates copies of the row set and each row's tiles, so the loop does not depend on
        // either collection staying unchanged during the calls.
        foreach (var row in _realized.ToArray())
        {
            foreach (var tile in row.Tiles.ToArray())
            {
                EnsureThumbnail(tile);
            }
        }
    }

    /// <summary>
    /// A document-record edit: recompute from the session's index.
    /// </summary>
    public void OnEdited()
    {
        if (_state.Invalidate())
        {
            Update(contentChanged: true);
        }
    }

    /// <summary>
    /// Move the current-document highlight; the tiles that gain and lose it are notified.
    /// </summary>
    public int SyncCurrent(int document, bool force = false)
    {
        var changedFrom = _state.SyncCurrent(document, force, out var previous);
        // Only the tiles that lose and gain the highlight are notified, and only when the current
        // document actually moved.
        if (previous != _state.CurrentDocument)
        {
            TileFor(previous)?.NotifyCurrent();
            TileFor(document)?.NotifyCurrent();
        }

        return changedFrom;
    }

    /// <summary>Arrangement row index of a document.</summary>
    public int RowOf(int document) => _state.RowOf(document);

    /// <summary>Navigate the reader to a page.</summary>
    public void GoTo(int pageIndex)
    {
        if (!_state.IsDetached && pageIndex >= 0)
        {
            _navigate(pageIndex);
        }
    }

    /// <summary>Leave the session: the map detaches, the loader stops, and every realized row releases its tiles.</summary>
    public void Detach()
    {
        // Detaching first makes later EnsureThumbnail calls cancel instead of request; then the
        // loader stops and the realized rows drop their tiles.
        _state.Detach();
        Loader.Stop();
        foreach (var row in _realized.ToArray())
        {
            row.Release();
        }

        _realized.Clear();
    }

    /// <summary>Admit a thumbnail request for the tile, or cancel it when detached or in diagram mode.</summary>
    internal void EnsureThumbnail(DocumentMapTileViewModel tile)
    {
        if (_state.IsDetached || IsDiagram)
        {
            Loader.Cancel(tile);
            return;
        }

        Loader.Ensure(tile);
    }

    internal void OnRowRealized(DocumentMapRowViewModel row) => _realized.Add(row);

    internal void OnRowUnrealized(DocumentMapRowViewModel row) => _realized.Remove(row);

    internal (int First, int End) RangeOf(int row) => _state.RangeOf(row);

    internal (double Side, double Gap) FitRow(bool continuation) => _state.FitRow(Metrics, continuation);

    private DocumentMapTileViewModel? TileFor(int document)
    {
        var row = RowOf(document);
        // A document outside the packed rows, including the -1 that RowOf may return, has no tile.
        return row >= 0 && row < Rows.Count ? Rows[row].TileFor(document) : null;
    }

    private void ApplyWidth()
    {
        if (_state.Invalidate())
        {
            // A width change repacks without marking the content as changed.
            Update(contentChanged: false);
        }
    }

    private void Update(bool contentChanged)
    {
        var index = _context.Index;
        // Footer and empty state are recomputed only when the session has handed over a different
        // index object.
        if (!ReferenceEquals(index, _summarized))
        {
            _summarized = index;
            SummaryText =
                $"{Upper(index.Families.Count, "FAMILY", "FAMILIES")} · {Upper(index.Documents.Count, "DOCUMENT", "DOCUMENTS")} · {Upper(index.AttachmentCount, "ATTACHMENT", "ATTACHMENTS")}";
            IsEmpty = index.Documents.Count == 0;
        }

        // The state reports whether nothing changed, whether realized rows need rebinding, or
        // whether rows were repacked.
        var rebind = _state.Update(index, index.Documents.Count, new FamilySizes(index.Families), Metrics, contentChanged);
        if (rebind == MapRefresh.Repacked)
        {
            // New rows are made for any added indices; existing row objects keep their index and
            // read their new range.
            Rows.Resize(_state.RowStarts.Length, i => new(this, i));
        }

        if (rebind != MapRefresh.None)
        {
            foreach (var row in _realized.ToArray())
            {
                row.Refresh();
            }
        }

        if (rebind == MapRefresh.Repacked)
        {
            // Raised after the realized rows are rebound, so listeners see rows that match the new
            // packing.
            Repacked?.Invoke(this, EventArgs.Empty);
        }
    }

    private string KeyOr(string command, string fallback) => _context.Shortcuts[command] is { Length: > 0 } key ? key : fallback;

    /// <summary>
    /// Twelve families give "12 FAMILIES", one attachment gives "1 ATTACHMENT".
    /// </summary>
    private static string Upper(int count, string one, string many) => $"{SessionContext.Number(count)} {(count == 1 ? one : many)}";

    /// <summary>
    /// Family sizes read from the index's families.
    /// </summary>
    private sealed class FamilySizes(IReadOnlyList<FamilyUnit> families) : IReadOnlyList<int>
    {
        public int Count => families.Count;

        /// <summary>
        /// Reads through to each family on access, so no separate list of sizes is built.
        /// </summary>
        public int this[int index] => families[index].DocumentCount;

        public IEnumerator<int> GetEnumerator()
        {
            for (var i = 0; i < families.Count; i++)
            {
                yield return families[i].DocumentCount;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
