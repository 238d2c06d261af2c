/*
 * Backs one page's thumbnail in the rail: captions, cues and the tooltip are recomputed from the
 * session's page record and unitization index on every read, while the image follows realization.
 * OnRealized registers the item and calls EnsureThumbnail, which reuses a cached image or starts
 * LoadAsync under a fresh cancellation source; OnUnrealized cancels that load and drops the image.
 * Refresh re-raises every property and, while realized, re-checks the render request. The fields
 * _requested, _failed and _loading together decide whether a new decode has to start.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SelsaRel.App.Services;
using SelsaRel.Core;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;
using SelsaRel.Pdf;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// A pool-realized rail item for one page. The session's <see cref="PageRecord"/> and the unitization are re-read on
/// every access, and <see cref="Refresh"/> raises a change for all properties, so nothing here goes stale.
///
/// Equals/GetHashCode are not overridden: WPF diffs items by reference, and member-by-member equality
/// would make two pages showing the same state "equal" to each other.
/// </summary>
public sealed partial class ThumbnailItemViewModel : ObservableObject, IRealizable
{
	private readonly SessionContext _context;
	/// <summary>
	/// The cancellation source of the decode in flight, or null when none runs.
	/// </summary>
	private CancellationTokenSource? _loading;
	/// <summary>
	/// _requested is the request last started or shown, _failed the last request whose decode
	/// threw; matching either one keeps EnsureThumbnail from starting another decode.
	/// </summary>
	private RenderRequest? _requested, _failed;
	/// <summary>
	/// Cleared on unrealize so a decode that finishes afterwards does not set an image on a
	/// recycled view.
	/// </summary>
	private bool _realized;
	private ImageSource? _thumbnail;

	public ThumbnailItemViewModel(SessionContext context, int pageIndex)
	{
		_context = context;
		PageIndex = pageIndex;
	}

	public int PageIndex { get; }

	/// <summary>
	/// The session's shared command->shortcut lookup — this item's context menu shows the same
	/// shortcut hints the menus show.
	/// </summary>
	public KeyGestureLookup Shortcuts => _context.Shortcuts;

	/// <summary>
	/// Runs a command from the context menu <b>on this page</b>.
	/// </summary>
	[RelayCommand]
	private void RunOnPage(CommandId command) => _context.ExecuteOnPage(PageIndex, command, "the rail's menu");

	/// <summary>
	/// One-based: PageIndex 0 shows as page 1.
	/// </summary>
	public string PageNumber => SessionContext.Number(PageIndex + 1);

	/// <summary>The page id — or, in the split naming mode, the document's name or "p. n".</summary>
	public string Caption
	{
		get
		{
			var record = Record;
			// Precedence: no record gives an empty caption, then an excluded page shows its number
			// and "excluded", then the split mode shows the document name or "p. n", and otherwise
			// the numbering's page id.
			return record is null
				? ""
				: record.Excluded
					? $"{PageNumber} · excluded"
					: _context.IsSplitName ? DocumentName is { Length: > 0 } name ? name : "p. " + PageNumber
					: _context.Numbering.GetPageId(PageIndex);
		}
	}

	/// <summary>The header text of the thumbnail menu's "Document title…" / "Document name…" entry, by the naming mode.</summary>
	public string DocumentTitleHeader => _context.IsSplitName ? "Document _name…" : "Document _title…";

	/// <summary>The document's name — only in the split naming mode, only for a document's first page, and only when there IS one.</summary>
	private string? DocumentName =>
		_context.IsSplitName && IsDocumentStart ? _context.NameOf(_context.Index.DocumentOfPage(PageIndex))?.Name : null;

	public bool IsDocumentStart => Effective == BreakType.Document;
	public bool IsAttachmentStart => Effective == BreakType.Attachment;
	public bool IsExcluded => Record?.Excluded ?? false;
	public bool IsFlagged => Record?.Flagged ?? false;
	public bool HasNote => ProductFeatures.PageNotes && !string.IsNullOrEmpty(Record?.Note);
	public bool IsRotated => (Record?.QuarterTurns ?? 0) != 0;
	public string RotationText => $"{(Record?.QuarterTurns ?? 0) * 90}°";

	/// <summary>
	/// The two-color band cue: families alternate by index, and a page wears the band of the family at
	/// or before it, so band changes coincide with a break. -1 for excluded pages and pages before any family.
	/// </summary>
	public int FamilyBand
	{
		get
		{
			var record = Record;
			if (record is null || record.Excluded)
				return -1;
			var f = _context.Index.FindFamilyAtOrBefore(PageIndex);
			// Even families get band 0 and odd ones band 1: pages of families 0, 1, 2 get 0, 1, 0.
			return f >= 0 ? f % 2 : -1;
		}
	}

	/// <summary>
	/// This page's source is out of reach.
	/// </summary>
	public bool IsUnavailable => Record is { } record && _context.IsSourceUnavailable(record.SourceId);

	/// <summary>
	/// The item's tooltip as a multi-line string: the page and its id, the document it belongs to, its
	/// source page and, if enabled, its note.
	/// </summary>
	public string ToolTipText
	{
		get
		{
			var record = Record;
			if (record is null)
				return "";
			var split = _context.IsSplitName;

			var text = new StringBuilder("Page ").Append(PageNumber);
			if (!record.Excluded && !split)
				text.Append(" · ").Append(_context.Numbering.GetPageId(PageIndex));

			var index = _context.Index;
			// A negative document index is read as an excluded page here.
			int doc = index.DocumentOfPage(PageIndex);
			text.AppendLine();
			if (doc < 0)
				text.Append("Excluded");
			else if (split)
				text.Append("Doc #").Append(SessionContext.Number(doc + 1))
					.Append(_context.NameOf(doc) is { Name: { Length: > 0 } name } ? ": “" + name + '”' : "");
			else
			{
				// Outside the split mode the title comes from the record of the unit's first page,
				// so every page of a document shows the document's title.
				var unit = index.Documents[doc];
				text.Append("Doc #").Append(SessionContext.Number(doc + 1))
					.Append(unit.IsAttachment ? " (attachment)" : " (parent)")
					.Append(_context.Session.Pages[unit.FirstPage].Title is { Length: > 0 } title ? ": “" + title + '”' : "");
			}
			text.AppendLine().Append(_context.SourcePageText(record));
			if (ProductFeatures.PageNotes && !string.IsNullOrWhiteSpace(record.Note))
				text.AppendLine().Append("Note: ").Append(record.Note);
			return text.ToString();
		}
	}

	public ImageSource? Thumbnail
	{
		get => _thumbnail;
		private set => SetProperty(ref _thumbnail, value);
	}

	/// <summary>
	/// A page index at or past the session's current page count gives null, and the properties then
	/// fall back to empty, false, zero or -1.
	/// </summary>
	private PageRecord? Record => PageIndex < _context.Session.PageCount ? _context.Session.Pages[PageIndex] : null;
	private BreakType Effective => Record is null ? default : _context.Index.EffectiveBreak(PageIndex);

	public void Refresh()
	{
		// The thumbnail depends on the render request alone: EnsureThumbnail keeps the image (and any
		// decode in flight) when the request came out unchanged, and cancels the old decode otherwise.
		OnPropertyChanged(string.Empty);
		// Only a realized item loads an image; an unrealized one has its request checked again in
		// OnRealized.
		if (_realized)
			EnsureThumbnail();
	}

	public void OnRealized()
	{
		_realized = true;
		// RealizedThumbnails holds exactly the items realized right now (removed again in OnUnrealized).
		_context.RealizedThumbnails.Add(this);
		EnsureThumbnail();
	}

	public void OnUnrealized()
	{
		_realized = false;
		_context.RealizedThumbnails.Remove(this);
		// Cancelling the load and clearing _requested makes the next EnsureThumbnail start afresh,
		// not treat the old request as still pending.
		_loading?.Cancel();
		_loading = null;
		_requested = null;
		// Drop the image so a reused view never shows a stale page; it is loaded again on the next realization.
		Thumbnail = null;
	}

	public override string ToString()
	{
		var record = Record;
		if (record is null)
			return "Page " + PageNumber;
		// A comma-joined summary, e.g. "Page 3, <page id>, new document, flagged".
		var bits = new List<string>(6) { "Page " + PageNumber };
		if (!record.Excluded && !_context.IsSplitName)
			bits.Add(_context.Numbering.GetPageId(PageIndex));
		if (IsDocumentStart)
			bits.Add("new document");
		if (DocumentName is { Length: > 0 } name)
			bits.Add(name);
		else if (IsAttachmentStart)
			bits.Add("attachment");
		if (record.Excluded)
			bits.Add("excluded");
		if (record.Flagged)
			bits.Add("flagged");
		if (HasNote)
			bits.Add("has a note");
		if (IsRotated)
			bits.Add("rotated " + RotationText);
		return string.Join(", ", bits);
	}

	private void EnsureThumbnail()
	{
		var record = Record;
		// Without a record, or when the page is unavailable, any load is cancelled and the image
		// cleared, so the item shows nothing rather than a stale page.
		if (record is null || _context.IsPageUnavailable(record))
		{
			_loading?.Cancel();
			_loading = null;
			_requested = null;
			Thumbnail = null;
			return;
		}
		var request = _context.Pdf.ThumbnailRequest(record);
		if (request == _requested && (Thumbnail is not null || _loading is not null))
			return; // invalidated by an unrelated change (a page's break/flags) - the image is unchanged
		if (request == _failed)
			return; // a failure is remembered: the realization churn won't try again
		// Any other request supersedes the old decode, so that decode is cancelled before the new
		// request is recorded.
		_loading?.Cancel();
		_loading = null;
		_requested = request;

		var pipeline = _context.Pdf.Thumbnails;
		// A cache hit sets the image at once and leaves _loading null.
		if (pipeline.TryGet(request, out var image) && image is not null)
		{
			Thumbnail = image;
			return;
		}
		var loading = _loading = new CancellationTokenSource();
		// Not awaited: LoadAsync catches its own exceptions, and the source kept in _loading is
		// what later calls cancel.
		_ = LoadAsync(pipeline, request, loading);
	}

	private async Task LoadAsync(PageImagePipeline<BitmapSource> pipeline, RenderRequest request, CancellationTokenSource loading)
	{
		try
		{
			var image = await pipeline.GetAsync(request, RenderPriority.High, loading.Token);
			// The result is dropped if the load was cancelled, the item was unrealized meanwhile,
			// or a different request was started since.
			if (!loading.IsCancellationRequested && _realized && _requested == request)
				Thumbnail = image;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			// A cancelled load that throws something other than OperationCanceledException is not
			// recorded as a failure, so the request can still be tried again.
			if (!loading.IsCancellationRequested)
			{
				_failed = request; // not retried: see EnsureThumbnail
				AppLog.Warn($"Thumbnail of page {PageIndex + 1} failed", ex);
			}
		}
		finally
		{
			// A newer EnsureThumbnail may already have stored its own source, and clearing that
			// here would lose the handle that cancels it.
			if (_loading == loading)
				_loading = null;
		}
	}
}
