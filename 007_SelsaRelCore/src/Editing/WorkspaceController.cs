/*
 * Holds the workspace's current page over one ProjectSession and runs the workspace's own
 * commands on it: moving between pages, documents, families and flagged or unreviewed pages, and
 * the page edits (breaks, rotation, exclusion, flags, review reset, undo and redo). Moves go
 * through GoTo, which clamps to the pages there are and raises CurrentPageChanged only when the
 * page really changes. Documents and families are read from the session's UnitizationIndex at the
 * moment of the command, so a move always follows the breaks as they stand. When pages are added
 * or removed the current page is clamped again, so it never points past the project.
 */
using SelsaRel.Core.Commands;
using SelsaRel.Core.Model;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Editing;

/// <summary>
/// The workspace: the current page of a <see cref="ProjectSession"/> and the commands that move it
/// or edit the page it stands on. Commands outside the workspace (files, panes, zoom) are left to
/// the shell: <see cref="Execute"/> returns false for them.
/// </summary>
public sealed class WorkspaceController
{
    private readonly ProjectSession _session;

    public WorkspaceController(ProjectSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // A project with pages opens on its first page; an empty one has no current page.
        CurrentPage = session.PageCount > 0 ? 0 : -1;
        session.Changed += OnSessionChanged;
    }

    /// <summary>Raised after the current page has changed.</summary>
    public event EventHandler<CurrentPageChangedEventArgs>? CurrentPageChanged;

    /// <summary>Pages moved by the big page step.</summary>
    public int BigStep { get; init; } = 10;

    /// <summary>The page shown; -1 while the project has no pages.</summary>
    public int CurrentPage { get; private set; }

    /// <summary>
    /// The document holding the current page or, for an excluded page, the last one before it; -1
    /// when there is none.
    /// </summary>
    public int CurrentDocument => CurrentPage < 0 ? -1 : _session.Index.FindDocumentAtOrBefore(CurrentPage);

    /// <summary>The direction of the last move: 1 forward, -1 back, 0 before any move.</summary>
    public int TravelDirection { get; private set; }

    /// <summary>Whether the command is one the workspace runs itself.</summary>
    public bool IsCoreCommand(CommandId command) => command is
        CommandId.NextPage or CommandId.PreviousPage or CommandId.FirstPage or CommandId.LastPage
        or CommandId.PageForwardBig or CommandId.PageBackBig
        or CommandId.NextDocument or CommandId.PreviousDocument
        or CommandId.NextFamily or CommandId.PreviousFamily
        or CommandId.NextFlagged or CommandId.PreviousFlagged or CommandId.NextUnreviewedPage
        or CommandId.ResetReviewProgress
        or CommandId.MarkDocument or CommandId.MarkAttachment or CommandId.ClearBreak
        or CommandId.RotateClockwise or CommandId.RotateCounterClockwise or CommandId.RotateDocumentClockwise
        or CommandId.ToggleExclude or CommandId.ToggleFlag
        or CommandId.Undo or CommandId.Redo;

    /// <summary>
    /// Runs a workspace command. True when the command is the workspace's (even if there was
    /// nowhere to move); false leaves it to the shell.
    /// </summary>
    public bool Execute(CommandId command)
    {
        if (!IsCoreCommand(command))
        {
            return false;
        }

        // Undo and redo work on the history, which needs no current page.
        if (command is CommandId.Undo)
        {
            _session.Undo();
            return true;
        }

        if (command is CommandId.Redo)
        {
            _session.Redo();
            return true;
        }

        int page = CurrentPage;
        if (page < 0)
        {
            return true;
        }

        UnitizationIndex index = _session.Index;
        switch (command)
        {
            case CommandId.NextPage: GoTo(page + 1); break;
            case CommandId.PreviousPage: GoTo(page - 1); break;
            case CommandId.FirstPage: GoTo(0); break;
            case CommandId.LastPage: GoTo(_session.PageCount - 1); break;
            case CommandId.PageForwardBig: GoTo(page + BigStep); break;
            case CommandId.PageBackBig: GoTo(page - BigStep); break;
            case CommandId.NextDocument:
                if (index.FindNextDocument(page) is var next and >= 0)
                {
                    GoTo(index.Documents[next].FirstPage);
                }

                break;
            case CommandId.PreviousDocument:
                GoToStartOrPrevious(page, index.FindDocumentAtOrBefore(page), d => index.Documents[d].FirstPage);
                break;
            case CommandId.NextFamily:
                // A page before the first document (excluded pages only) counts as family -1, so
                // the next family is the first.
                if (index.FindFamilyAtOrBefore(page) + 1 is var family && family < index.Families.Count)
                {
                    GoTo(FamilyStart(index, family));
                }

                break;
            case CommandId.PreviousFamily:
                GoToStartOrPrevious(page, index.FindFamilyAtOrBefore(page), f => FamilyStart(index, f));
                break;
            case CommandId.NextFlagged: GoToFlagged(page, 1); break;
            case CommandId.PreviousFlagged: GoToFlagged(page, -1); break;
            case CommandId.NextUnreviewedPage:
                if (ReviewProgress.NextUnreviewed(_session.Pages, page) is var unreviewed and >= 0)
                {
                    GoTo(unreviewed);
                }

                break;
            case CommandId.ResetReviewProgress:
                // The page on screen stays reviewed: it is being looked at.
                _session.ResetReviewed(page);
                break;
            case CommandId.MarkDocument: _session.ToggleBreak(page, BreakType.Document); break;
            case CommandId.MarkAttachment: _session.ToggleBreak(page, BreakType.Attachment); break;
            case CommandId.ClearBreak: _session.SetBreak(page, BreakType.None); break;
            case CommandId.RotateClockwise: _session.Rotate([page], 1); break;
            case CommandId.RotateCounterClockwise: _session.Rotate([page], -1); break;
            case CommandId.RotateDocumentClockwise:
                // An excluded page belongs to no document and turns alone.
                _session.Rotate(index.DocumentOfPage(page) is var document and >= 0 ? index.Documents[document].PageIndices : [page], 1);
                break;
            case CommandId.ToggleExclude: _session.ToggleExcluded(page); break;
            case CommandId.ToggleFlag: _session.ToggleFlagged(page); break;
        }

        return true;
    }

    /// <summary>Moves to a page, held to the project's pages; nothing happens when it is already shown.</summary>
    public void GoTo(int pageIndex)
    {
        int count = _session.PageCount;
        int target = count == 0 ? -1 : Math.Clamp(pageIndex, 0, count - 1);
        int previous = CurrentPage;
        if (target == previous)
        {
            return;
        }

        CurrentPage = target;
        TravelDirection = Math.Sign(target - previous);
        CurrentPageChanged?.Invoke(this, new CurrentPageChangedEventArgs());
    }

    /// <summary>
    /// "Previous … / start of …": to the start of the unit the page is in, or, from its start, to
    /// the start of the unit before it.
    /// </summary>
    private void GoToStartOrPrevious(int page, int unit, Func<int, int> startOf)
    {
        if (unit < 0)
        {
            return;
        }

        int start = startOf(unit);
        if (page != start)
        {
            GoTo(start);
        }
        else if (unit > 0)
        {
            GoTo(startOf(unit - 1));
        }
    }

    private static int FamilyStart(UnitizationIndex index, int family)
        => index.Documents[index.Families[family].FirstDocument].FirstPage;

    /// <summary>Moves to the nearest flagged page in the direction given, if there is one.</summary>
    private void GoToFlagged(int page, int direction)
    {
        for (int i = page + direction; i >= 0 && i < _session.PageCount; i += direction)
        {
            if (_session.Pages[i].Flagged)
            {
                GoTo(i);
                return;
            }
        }
    }

    /// <summary>Pages added or removed: the current page is held to the pages there are now.</summary>
    private void OnSessionChanged(object? sender, ProjectChangedEventArgs e)
    {
        if (e.Kind is ProjectChangeKind.Structure or ProjectChangeKind.Reset)
        {
            GoTo(CurrentPage < 0 ? 0 : CurrentPage);
        }
    }
}
