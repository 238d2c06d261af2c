/*
 * Answers the questions a realized row asks about one ProjectSession: source records, split names,
 * break text, whether a page can be shown, and formatted numbers. The sets of unavailable and
 * truncated sources are fixed when the context is built. Source lookups go through a dictionary
 * built lazily and dropped by InvalidateSources. Split names are read from the session on every
 * access, but a failure is remembered against the session's revision, so a throwing calculation
 * isn't retried until an edit changes that revision. Inline page commands go back through the
 * owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;
using SelsaRel.App.Services;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// The session a realized row reads from - the documents are no longer
/// recreated when the session changes (which recreated every row and closed
/// every expander), so each realized row asks this context for the view of
/// its document or page at the time it changes. The display formats below
/// (source names, break texts, numbers) all read through this.
/// </summary>
public sealed class SessionContext
{
    private readonly MainViewModel _owner;
    private readonly IReadOnlySet<int> _unavailableSources;
    private readonly IReadOnlyDictionary<int, int> _truncatedSources;
    /// <summary>
    /// Holds the Session.Revision at which working out names last threw; starting at -1 lets names
    /// be tried unless the revision is itself -1.
    /// </summary>
    private long _namesFailedRevision = -1;

    /// <summary>The rows currently realized against this session.</summary>
    public HashSet<ThumbnailItemViewModel> RealizedThumbnails { get; } = new HashSet<ThumbnailItemViewModel>();
    public HashSet<DocumentRowViewModel> RealizedDocuments { get; } = new HashSet<DocumentRowViewModel>();
    public HashSet<PageRowViewModel> RealizedPages { get; } = new HashSet<PageRowViewModel>();

    public SessionContext(MainViewModel owner, ProjectSession session, IReadOnlySet<int> unavailableSources,
        IReadOnlyDictionary<int, int>? truncatedSources = null)
    {
        _owner = owner;
        Session = session;
        _unavailableSources = unavailableSources;
        // A missing map becomes a shared empty one, so AvailablePageCount and IsPageUnavailable
        // never need a null check.
        _truncatedSources = truncatedSources ?? NoTruncatedSources;
    }

    public ProjectSession Session { get; }
    public PdfService Pdf => _owner.Pdf;
    public KeyGestureLookup Shortcuts => _owner.Shortcuts;

    public UnitizationIndex Index => Session.Index;
    public NumberingResult Numbering => Session.GetNumbering();

    // Built on first use, and only on the UI thread - every row's
    // title/caption/subtitle reads it once as a control realizes it, and a
    // session with more than a few thousand sources paid a dictionary build per
    // row. The index is dropped by InvalidateSources, on an operation that
    // rebuilds a source's record.
    private Dictionary<int, SourceFile>? _sources;
    public SourceFile? Source(int sourceId)
    {
        if (_sources == null)
        {
            _sources = new Dictionary<int, SourceFile>();
            foreach (var source in Session.Project.Sources)
            {
                // TryAdd keeps the first source for an id and skips later duplicates rather than
                // throwing.
                _sources.TryAdd(source.Id, source);
            }
        }
        // An unknown id gives null, which SourceName turns into its placeholder.
        return _sources.GetValueOrDefault(sourceId);
    }

    public void InvalidateSources() => _sources = null;

    /// <summary>True while the project is in split mode, the mode whose documents get names.</summary>
    public bool IsSplitName => Session.Project.Mode == ProjectMode.SplitName;

    /// <summary>Every document's split name - empty outside split mode, or while the session is still at the revision a failed attempt was made at.</summary>
    public IReadOnlyList<DocumentName> SplitNames
    {
        get
        {
            if (!IsSplitName || _namesFailedRevision == Session.Revision)
            {
                return [];
            }
            try
            {
                return Session.DocumentNames;
            }
            catch (Exception ex)
            {
                // Keyed on the revision: the next edit changes it, so the
                // names are worked out again after it.
                AppLog.Warn("Working out the documents' names failed", ex);
                // Only the revision is recorded, so until it changes every read returns the empty
                // list without calling DocumentNames again.
                _namesFailedRevision = Session.Revision;
                return [];
            }
        }
    }

    /// <summary>The split name of `documentIndex`, or null when there is none for it.</summary>
    public DocumentName? NameOf(int documentIndex)
    {
        var names = SplitNames;
        // The uint cast folds the negative check into one compare: -1 becomes a very large value,
        // so both negative indexes and indexes past the end give null.
        return (uint)documentIndex < (uint)names.Count ? names[documentIndex] : null;
    }

    public bool IsSourceUnavailable(int sourceId) => _unavailableSources.Contains(sourceId);

    /// <summary>
    /// The source's page count the original file actually had, when adding it
    /// truncated - so a row can say its places are from what was there, and
    /// why. Null when the source is whole, or did not load at all
    /// (<see cref="IsSourceUnavailable"/> has that one).
    /// </summary>
    public int? AvailablePageCount(int sourceId) =>
        _truncatedSources.TryGetValue(sourceId, out var available) ? available : null;

    /// <summary>True for a place the project kept but which cannot be shown. <see cref="IsSourceUnavailable"/> is the whole-source half of this.</summary>
    public bool IsPageUnavailable(PageRecord page)
    {
        // A null AvailablePageCount makes the comparison false, so a source counts here only
        // through IsSourceUnavailable. For example, a source truncated to 3 pages makes
        // SourcePageIndex 3 (its fourth page) unavailable, but index 2 is still shown.
        return IsSourceUnavailable(page.SourceId) || page.SourcePageIndex >= AvailablePageCount(page.SourceId);
    }

    /// <summary>The source's file name, or a placeholder with the project's number for the source.</summary>
    public string SourceName(int sourceId) => Source(sourceId)?.FileName ?? $"source {sourceId}";
    /// <summary>
    /// SourcePageIndex is zero-based, so the first page of a.pdf reads "a.pdf : 1".
    /// </summary>
    public string SourcePageText(PageRecord page)
        => $"{SourceName(page.SourceId)} : {page.SourcePageIndex + 1}";

    // The page's break, with " (auto)" when the index implies a different one,
    // "<break> → next page" for a skipped place that has a marker, or "" when the
    // row has no break at all. A skipped place keeps its marker and shows what it
    // is doing rather than the auto break it would otherwise imply.
    public string BreakText(int pageIndex)
    {
        var page = Session.Pages[pageIndex];
        if (page.Excluded)
        {
            // Excluded pages return before EffectiveBreak is asked, so the index's implied break
            // never shows for them.
            return page.Break == BreakType.None ? "" : $"{page.Break} → next page";
        }
        var effective = Index.EffectiveBreak(pageIndex);
        if (effective == BreakType.None)
        {
            return "";
        }
        // When the index's effective break differs from the stored one, for example a stored None
        // with an implied break, the effective one is shown with the suffix. Otherwise the stored
        // break's enum name is shown.
        return effective != page.Break ? $"{effective} (auto)" : page.Break.ToString();
    }

    /// <summary>Execute a page command targeted at a specific place - the inline buttons' own path.</summary>
    public void ExecuteOnPage(int pageIndex, CommandId command, string source)
    {
        // The page is navigated to before the command runs, and that order is how the owner's
        // command is aimed at this place.
        _owner.NavigateTo(pageIndex);
        _owner.Execute(command, source);
    }

    /// <summary>
    /// N0 groups digits by the current culture with no decimals, so 12345 shows as 12,345 under an
    /// English culture.
    /// </summary>
    public static string Number(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    private static readonly IReadOnlyDictionary<int, int> NoTruncatedSources = new Dictionary<int, int>();
}
