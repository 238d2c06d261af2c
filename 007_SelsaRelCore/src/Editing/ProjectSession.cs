/*
 * Holds one project being split into documents and routes every change through a single session,
 * so that edits, undo and redo, the derived caches and the dirty flag stay in step. A page edit is
 * captured as before and after states in a PageStateEdit. That edit is applied, pushed on the undo
 * stack, and then passed to Invalidate and Touch, which bump version counters and raise Changed.
 * The index, naming context, per-schema numbering and document names are built lazily and rebuilt
 * only when a counter they were built against has moved. Notes and review marks each bypass the
 * page-edit path in their own way, and structural changes clear the undo history. ProjectSnapshot
 * copies the project and precomputes its derived state so that a background save reads nothing
 * from the live session.
 */
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Editing;

public sealed class ProjectSession
{
    /// <summary>
    /// Built from the pages, and reused only while _indexVersion equals _unitizationVersion.
    /// </summary>
    private UnitizationIndex? _index;
    /// <summary>
    /// Bumped when an edit reports ChangesUnitization and on Structure or Reset changes; the index
    /// and every cache built on document boundaries compare against it.
    /// </summary>
    private long _unitizationVersion;
    /// <summary>
    /// Bumped by title edits, by NameLatestBreak, and by Touch for Pages, Structure and Reset
    /// changes; the naming, numbering and document-name caches compare against it.
    /// </summary>
    private long _namingVersion;
    private NamingContext? _naming;
    private IReadOnlyList<DocumentName>? _documentNames;
    /// <summary>
    /// The pair of counters the cached names were built against; both must still match for the
    /// names to be reused.
    /// </summary>
    private (long Units, long Naming) _documentNamesVersion;
    private long _savedRevision;

    /// <summary>For new projects.</summary>
    public ProjectSession() : this(new UnitizationProject(), filePath: null) { }

    private readonly UndoStack _undo = new UndoStack();
    /// <summary>
    /// Both counters start at -1, which never equals a version counter, because those start at 0
    /// and only increase.
    /// </summary>
    private long _indexVersion = -1L;
    private long _namingBuiltVersion = -1L;
    /// <summary>
    /// Keyed by schema Id. Each entry keeps the two counters it was built against together with the
    /// result.
    /// </summary>
    private readonly Dictionary<string, (long Units, long Naming, NumberingResult Result)> _numbering = new();

    /// <summary>
    /// Adds a default schema when the list is empty, so the session never starts without one.
    /// </summary>
    public ProjectSession(UnitizationProject project, string? filePath = null)
    {
        Project = project ?? throw new ArgumentNullException(nameof(project));
        FilePath = filePath;
        if (Project.Schemas.Count == 0)
            Project.Schemas.Add(NumberingSchema.CreateDefault());
    }

    public UnitizationProject Project { get; }
    public string? FilePath { get; set; }

    public IReadOnlyList<PageRecord> Pages => Project.Pages;
    public int PageCount => Project.Pages.Count;

    /// <summary>
    /// Monotonic; bumps on every edit, undo and redo.
    /// </summary>
    public long Revision
    {
        get;

        private set;
    }
    /// <summary>
    /// Compares for equality, not order. Because Revision only grows and undo also bumps it,
    /// undoing back to the saved content still reads as dirty; only MarkSaved clears the flag.
    /// </summary>
    public bool IsDirty => Revision != _savedRevision;
    public bool CanUndo => _undo.CanUndo;
    public bool CanRedo => _undo.CanRedo;
    public string? UndoDescription => _undo.PeekUndo?.Description;
    public string? RedoDescription => _undo.PeekRedo?.Description;

    public event EventHandler<ProjectChangedEventArgs>? Changed;
    public event EventHandler<ReviewChangedEventArgs>? ReviewChanged;

    public UnitizationIndex Index
    {
        get
        {
            if (_index == null || _indexVersion != _unitizationVersion)
            {
                _index = UnitizationIndex.Build(Project.Pages);
                _indexVersion = _unitizationVersion;
            }
            return _index;
        }
    }

    public NumberingSchema PrimarySchema => Project.PrimarySchema;

    public NamingContext Naming
    {
        get
        {
            if (_naming == null || _namingBuiltVersion != _namingVersion)
            {
                _naming = NamingContext.From(Project);
                _namingBuiltVersion = _namingVersion;
            }
            return _naming;
        }
    }

    /// <summary>Cached per schema; rebuilt after any edit.</summary>
    public NumberingResult GetNumbering(NumberingSchema? schema = null)
    {
        schema ??= PrimarySchema;
        // A hit needs the same Id, both counters unchanged and the very same schema object.
        // Passing a different object with the same Id builds a fresh result and overwrites the
        // stored entry.
        if (_numbering.TryGetValue(schema.Id, out var cached)
            && cached.Units == _unitizationVersion
            && cached.Naming == _namingVersion
            && ReferenceEquals(cached.Result.Schema, schema))
            return cached.Result;

        var result = new NumberingResult(schema, Index, Naming);
        _numbering[schema.Id] = (_unitizationVersion, _namingVersion, result);
        return result;
    }

    /// <summary>
    /// Folder names with split continuation suffixes applied. Cached until
    /// naming or unitization changes.
    /// </summary>
    public IReadOnlyList<DocumentName> DocumentNames
    {
        get
        {
            // Tuple equality compares both counters at once.
            if (_documentNames == null || _documentNamesVersion != (_unitizationVersion, _namingVersion))
            {
                _documentNames = SplitNaming.Resolve(Project, Index);
                _documentNamesVersion = (_unitizationVersion, _namingVersion);
            }
            return _documentNames;
        }
    }

    public PageState GetState(int pageIndex) => Project.Pages[pageIndex].State;

    /// <summary>
    /// Titles live on a document's first page, and a stored whitespace-only title reads back as
    /// null.
    /// </summary>
    public string? GetDocumentTitle(int documentIndex)
        => NormalizeTitle(Project.Pages[Index.Documents[documentIndex].FirstPage].Title);

    // ---- edits -------------------------------------------------------------

    public void SetBreak(int pageIndex, BreakType type)
        => Apply(pageIndex, s =>
        {
            s.Break = type;
            return s;
        },
        type switch
        {
            BreakType.Attachment => "Attachment break",
            BreakType.Document => "Document break",
            _ => "Clear break"
        });

    /// <summary>
    /// Setting the type a page already has clears it. For example, ToggleBreak(4, Document) on a
    /// page with a Document break sets None, while on a page with an Attachment break it sets
    /// Document.
    /// </summary>
    public void ToggleBreak(int pageIndex, BreakType type)
        => SetBreak(pageIndex, Project.Pages[pageIndex].Break == type ? BreakType.None : type);

    public void Rotate(IReadOnlyList<int> pageIndices, int quarterTurnsDelta)
        => Apply(pageIndices, s =>
        {
            s.QuarterTurns = PageState.NormalizeQuarterTurns(s.QuarterTurns + quarterTurnsDelta);
            return s;
        },
        PageState.NormalizeQuarterTurns(quarterTurnsDelta) switch
        {
            1 => "Rotate right",
            3 => "Rotate left",
            2 => "Rotate 180°",
            _ => "Rotate"
        });

    public void SetExcluded(IReadOnlyList<int> pageIndices, bool excluded)
        => Apply(pageIndices, s =>
        {
            s.Excluded = excluded;
            return s;
        }, excluded ? "Exclude page" : "Include page");

    /// <summary>
    /// Flips the page's current exclusion as a single-page edit with its own undo step.
    /// </summary>
    public void ToggleExcluded(int pageIndex) => SetExcluded(new[] { pageIndex }, !Project.Pages[pageIndex].Excluded);

    public void SetFlagged(IReadOnlyList<int> pageIndices, bool flagged)
        => Apply(pageIndices, s =>
        {
            s.Flagged = flagged;
            return s;
        }, flagged ? "Flag page" : "Unflag page");

    public void ToggleFlagged(int pageIndex) => SetFlagged(new[] { pageIndex }, !Project.Pages[pageIndex].Flagged);

    /// <summary>
    /// Applies several per-page states as ONE undo step. Each change's
    /// <see cref="PageState"/> is normalized the same way a single-page edit's is.
    /// </summary>
    public void ApplyStates(IReadOnlyList<(int PageIndex, PageState State)> changes, string description)
    {
        // Unlike Apply, entries are neither de-duplicated nor skipped when unchanged. Each page's
        // current state is recorded as before, and an out-of-range index throws from the page list
        // before anything is applied.
        if (changes.Count == 0) return;
        var pages = new int[changes.Count];
        var before = new PageState[changes.Count];
        var after = new PageState[changes.Count];
        for (var n = 0; n < changes.Count; n++)
        {
            var (index, state) = changes[n];
            pages[n] = index;
            before[n] = Project.Pages[index].State;
            after[n] = Normalize(state);
        }
        Commit(new PageStateEdit(description, pages, before, after));
    }

    public void SetTitle(int pageIndex, string? title)
    {
        // The unsigned cast rejects both negative and too-large indices in one comparison.
        if ((uint)pageIndex >= (uint)Project.Pages.Count)
            throw new ArgumentOutOfRangeException(nameof(pageIndex), pageIndex, "Page index out of range.");
        // Titling any page of a document edits the same anchor, its first page. A page that
        // belongs to no document (a negative result) is titled itself.
        var document = Index.DocumentOfPage(pageIndex);
        var anchor = document >= 0 ? Index.Documents[document].FirstPage : pageIndex;
        Apply(anchor, s =>
        {
            s.Title = NormalizeTitle(title);
            return s;
        }, "Document title");
    }

    /// <summary>
    /// Titles the document a just-made break starts, as one undo step: sets the
    /// title on the break's edit rather than stacking a second step. Without such
    /// an edit (or with a redo pending) it falls back to an ordinary
    /// <see cref="SetTitle"/> edit.
    /// </summary>
    public void NameLatestBreak(int pageIndex, string? name)
    {
        if ((uint)pageIndex >= (uint)Project.Pages.Count)
            throw new ArgumentOutOfRangeException(nameof(pageIndex), pageIndex, "Page index out of range.");

        // Merging is allowed only when the top undo entry is the page edit that added a document
        // break on this page. No redo may be pending, the page's state must be unchanged since
        // that edit, and the page must still start a document.
        if (_undo.PeekUndo is not PageStateEdit edit || CanRedo
            || !edit.AddsDocumentBreakOn(pageIndex)
            || Project.Pages[pageIndex].State != edit.After
            || !StartsDocument(pageIndex))
        {
            // FirstIncludedFrom skips excluded pages. For example, with pages 3 and 4 excluded,
            // naming from page 3 titles the document containing page 5.
            SetTitle(FirstIncludedFrom(pageIndex), name);
            return;
        }

        // If the normalized name leaves the state unchanged, there is nothing to merge, so the
        // undo stack and Revision stay as they are.
        var target = edit.After with { Title = NormalizeTitle(name) };
        if (target == edit.After) return;

        var merged = edit.WithAfter(target);
        // Replacing the top entry means a single Undo reverts both the break and the title.
        _undo.ReplaceLast(merged);
        // The state is written directly rather than through Commit so that no second undo step is
        // pushed. The naming counter is bumped by hand because Invalidate is skipped on this path.
        Project.Pages[pageIndex].State = target;
        _namingVersion++;
        Touch(new ProjectChangedEventArgs(ProjectChangeKind.Pages, pageIndex, pageIndex));
    }

    /// <summary>Whether <paramref name="pageIndex"/> is the first page of a document.</summary>
    private bool StartsDocument(int pageIndex)
    {
        var document = Index.DocumentOfPage(pageIndex);
        return document >= 0 && Index.Documents[document].FirstPage == pageIndex;
    }

    private int FirstIncludedFrom(int pageIndex)
    {
        // Falls back to pageIndex itself when it and every later page are excluded.
        for (var i = pageIndex; i < Project.Pages.Count; i++)
            if (!Project.Pages[i].Excluded) return i;
        return pageIndex;
    }

    public void SetDocumentTitle(int documentIndex, string? title)
        => SetTitle(Index.Documents[documentIndex].FirstPage, title);

    /// <summary>
    /// Not undoable.
    /// </summary>
    public void SetNote(int pageIndex, string? note)
    {
        // Whitespace-only notes become null, but other notes are stored untrimmed. A note change
        // still bumps Revision and the naming and numbering caches through Touch.
        note = string.IsNullOrWhiteSpace(note) ? null : note;
        if (Project.Pages[pageIndex].Note == note) return;
        Project.Pages[pageIndex].Note = note;
        Touch(new ProjectChangedEventArgs(ProjectChangeKind.Pages, pageIndex, pageIndex));
    }

    // ---- review marks ------------------------------------------------------

    /// <summary>One-way; <see cref="ResetReviewed"/> clears the marks.</summary>
    public bool MarkReviewed(int pageIndex)
    {
        // Out-of-range or already-marked pages return false and raise no event. Marking touches
        // neither Revision nor the undo stack, so it never makes the project dirty.
        if ((uint)pageIndex >= (uint)Project.Pages.Count) return false;
        if (Project.Pages[pageIndex].Reviewed) return false;
        Project.Pages[pageIndex].Reviewed = true;
        ReviewChanged?.Invoke(this, new ReviewChangedEventArgs(pageIndex, false));
        return true;
    }

    /// <returns>The number of pages whose mark was cleared.</returns>
    public int ResetReviewed(int keepPage = -1)
    {
        // keepPage stays marked, and the default of -1 matches no page. Unlike marking, clearing
        // is an undo step and bumps Revision. For example, with pages 1, 2 and 5 marked and
        // keepPage 2, pages 1 and 5 are cleared and the method returns 2.
        var affected = new List<int>();
        for (var i = 0; i < Project.Pages.Count; i++)
            if (Project.Pages[i].Reviewed && i != keepPage) affected.Add(i);
        if (affected.Count == 0) return 0;
        var edit = new ReviewResetEdit(affected.ToArray());
        edit.Apply(Project.Pages);
        _undo.Push(edit);
        TouchReview();
        return affected.Count;
    }

    public bool Undo()
    {
        // Returns false with no change when there is nothing to undo; otherwise it reverts the
        // edit and reports the change through Finish.
        var edit = _undo.PopUndo();
        if (edit == null) return false;
        edit.Revert(Project.Pages);
        Finish(edit);
        return true;
    }

    public bool Redo()
    {
        var edit = _undo.PopRedo();
        if (edit == null) return false;
        edit.Apply(Project.Pages);
        Finish(edit);
        return true;
    }

    /// <summary>
    /// Any entry that is not a PageStateEdit is treated as a review change and raises ReviewChanged
    /// instead of Changed.
    /// </summary>
    private void Finish(UndoEntry edit)
    {
        if (edit is PageStateEdit page)
        {
            Invalidate(page);
            Touch(new ProjectChangedEventArgs(ProjectChangeKind.Pages, page.FirstPage, page.LastPage));
        }
        else TouchReview();
    }

    /// <summary>
    /// Bumps Revision but leaves every cache counter and the numbering cache untouched.
    /// </summary>
    private void TouchReview()
    {
        Revision++;
        ReviewChanged?.Invoke(this, new ReviewChangedEventArgs(-1, true));
    }

    // ---- structure ---------------------------------------------------------

    public SourceFile AddSource(string path, int pageCount, long fileLength, DateTime lastWriteTimeUtc,
        string? custodian, bool breakAtFirstPage)
    {
        // A zero-page source is still recorded and reports the empty range from start to start -
        // 1.
        if (pageCount < 0)
            throw new ArgumentOutOfRangeException(nameof(pageCount));
        var source = new SourceFile
        {
            Id = Project.NextSourceId(),
            Path = path,
            PageCount = pageCount,
            FileLength = fileLength,
            LastWriteTimeUtc = lastWriteTimeUtc,
            Custodian = string.IsNullOrWhiteSpace(custodian) ? null : custodian.Trim()
        };
        Project.Sources.Add(source);
        var start = Project.Pages.Count;
        // Grows the list once up front instead of repeatedly while appending.
        Project.Pages.Capacity = Math.Max(Project.Pages.Capacity, start + pageCount);
        for (var i = 0; i < pageCount; i++)
            Project.Pages.Add(new PageRecord
            {
                SourceId = source.Id,
                SourcePageIndex = i,
                Break = i == 0 && breakAtFirstPage ? BreakType.Document : BreakType.None
            });
        // Cleared because the stored edits were recorded against a page list whose structure has
        // now changed.
        _undo.Clear();
        Touch(new ProjectChangedEventArgs(ProjectChangeKind.Structure, start, Project.Pages.Count - 1));
        return source;
    }

    public void RemoveSource(int sourceId)
    {
        // Removing pages shifts the positions of every later page, so the history is cleared and
        // the change reports -1 for both range ends.
        Project.Pages.RemoveAll(p => p.SourceId == sourceId);
        Project.Sources.RemoveAll(s => s.Id == sourceId);
        _undo.Clear();
        Touch(new ProjectChangedEventArgs(ProjectChangeKind.Structure, -1, -1));
    }

    /// <summary>
    /// A Settings change bumps Revision and raises Changed but leaves every cache counter and the
    /// numbering cache alone.
    /// </summary>
    public void NotifySettingsChanged() => Touch(new ProjectChangedEventArgs(ProjectChangeKind.Settings, -1, -1));

    public void MarkSaved() => _savedRevision = Revision;

    public void MarkSaved(long revision)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(revision);
        // Accepts values from 0 to the current Revision. For example, if saves of revisions 5 and
        // 7 finish in the order 7 then 5, the mark stays at 7.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(revision, Revision);
        // Never regress the saved mark: periodic saves can complete out of order.
        if (revision > _savedRevision) _savedRevision = revision;
    }

    /// <summary>The revision the current file on disk holds.</summary>
    public long SavedRevision => _savedRevision;

    /// <summary>Deep copy of everything a save needs, for the async path.</summary>
    public ProjectSnapshot CreateSnapshot() => ProjectSnapshot.Create(Project, FilePath);

    // ---- internals ---------------------------------------------------------

    private void Apply(int pageIndex, Func<PageState, PageState> change, string description)
        => Apply(new[] { pageIndex }, change, description);

    private void Apply(IReadOnlyList<int> pageIndices, Func<PageState, PageState> change, string description)
    {
        // Distinct drops repeated indices, and any out-of-range index throws before anything is
        // applied. Pages whose normalized result equals their current state are left out. When
        // none remain, no undo step is made and Revision does not change.
        if (pageIndices.Count == 0) return;
        var pages = new List<int>(pageIndices.Count);
        var before = new List<PageState>(pageIndices.Count);
        var after = new List<PageState>(pageIndices.Count);
        foreach (var index in pageIndices.Distinct())
        {
            if ((uint)index >= (uint)Project.Pages.Count)
                throw new ArgumentOutOfRangeException(nameof(pageIndices), index, "Page index out of range.");
            var current = Project.Pages[index].State;
            var next = Normalize(change(current));
            if (next == current) continue;
            pages.Add(index);
            before.Add(current);
            after.Add(next);
        }
        if (pages.Count == 0) return;
        Commit(new PageStateEdit(description, pages.ToArray(), before.ToArray(), after.ToArray()));
    }

    /// <summary>
    /// Order matters here. Invalidate runs before Touch raises Changed, because Touch never bumps
    /// the unitization counter for Pages changes, so handlers reading Index during the event would
    /// otherwise see a stale index.
    /// </summary>
    private void Commit(PageStateEdit edit)
    {
        edit.Apply(Project.Pages);
        _undo.Push(edit);
        Invalidate(edit);
        Touch(new ProjectChangedEventArgs(ProjectChangeKind.Pages, edit.FirstPage, edit.LastPage));
    }

    /// <summary>
    /// Bumps the cache versions that the edit's changes affect.
    /// </summary>
    private void Invalidate(PageStateEdit edit)
    {
        if (edit.ChangesUnitization) _unitizationVersion++;
        if (edit.ChangesTitles) _namingVersion++;
    }

    /// <summary>
    /// Canonical rotation and title forms keep the before-versus-after equality tests from
    /// treating, say, a trailing space as a change.
    /// </summary>
    private static PageState Normalize(PageState state)
    {
        state.QuarterTurns = PageState.NormalizeQuarterTurns(state.QuarterTurns);
        state.Title = NormalizeTitle(state.Title);
        return state;
    }

    private static string? NormalizeTitle(string? title)
        => string.IsNullOrWhiteSpace(title) ? null : title.Trim();

    /// <summary>
    /// Every Changed event follows a Revision bump. The counters bumped here combine with those
    /// bumped by Invalidate; for Pages changes only the naming counter moves and the numbering
    /// cache is emptied.
    /// </summary>
    private void Touch(ProjectChangedEventArgs args)
    {
        Revision++;
        if (args.Kind is ProjectChangeKind.Structure or ProjectChangeKind.Reset)
            _unitizationVersion++;
        if (args.Kind is ProjectChangeKind.Pages or ProjectChangeKind.Structure or ProjectChangeKind.Reset)
            _namingVersion++;
        if (args.Kind is ProjectChangeKind.Pages or ProjectChangeKind.Structure or ProjectChangeKind.Reset)
            _numbering.Clear();
        Changed?.Invoke(this, args);
    }
}

/// <summary>
/// Immutable deep copy of a project plus pre-computed derived state, safe to hand to
/// a background thread while the UI keeps editing the live session.
/// </summary>
public sealed class ProjectSnapshot
{
    /// <summary>
    /// Builds the index, naming context and one numbering per schema from the copy alone, so a save
    /// reads no live session state. Primary is the numbering whose schema Id matches the project's
    /// primary schema, and otherwise the first numbering.
    /// </summary>
    private ProjectSnapshot(UnitizationProject project, string? projectPath)
    {
        Project = project;
        ProjectPath = projectPath;
        Index = UnitizationIndex.Build(project.Pages);
        Naming = NamingContext.From(project);
        Numberings = project.Schemas
            .Select(s => new NumberingResult(s, Index, Naming)).ToArray();
        Primary = Numberings.FirstOrDefault(n => n.Schema.Id == project.PrimarySchema.Id)
                  ?? Numberings[0];
    }

    public UnitizationProject Project { get; }
    public string? ProjectPath { get; }
    public UnitizationIndex Index { get; }
    public NamingContext Naming { get; }
    public IReadOnlyList<NumberingResult> Numberings { get; }
    public NumberingResult Primary { get; }

    public static ProjectSnapshot Create(UnitizationProject source, string? projectPath)
    {
        // New SourceFile objects are built field by field, while pages, schemas and export
        // settings go through their Clone methods.
        var copy = new UnitizationProject
        {
            FormatVersion = source.FormatVersion,
            Name = source.Name,
            Mode = source.Mode,
            PrimarySchemaId = source.PrimarySchemaId,
            Sources = source.Sources.Select(s => new SourceFile
            {
                Id = s.Id, Path = s.Path, PageCount = s.PageCount, FileLength = s.FileLength,
                LastWriteTimeUtc = s.LastWriteTimeUtc, Custodian = s.Custodian
            }).ToList(),
            Pages = source.Pages.Select(p => p.Clone()).ToList(),
            Schemas = source.Schemas.Select(s => s.Clone()).ToList(),
            Export = source.Export.Clone()
        };
        // Guarantees at least one schema, so the constructor's fallback to Numberings[0] always
        // has an entry.
        if (copy.Schemas.Count == 0) copy.Schemas.Add(NumberingSchema.CreateDefault());
        return new ProjectSnapshot(copy, projectPath);
    }
}
