/*
 * Carries the page the workspace left and the page it moved to, both fixed at construction for
 * event subscribers.
 */
namespace SelsaRel.Core.Editing;

/// <summary>What <see cref="WorkspaceController.CurrentPageChanged"/> reports: the page before and the page now.</summary>
public sealed class CurrentPageChangedEventArgs : EventArgs
{
    public CurrentPageChangedEventArgs(int previousPage, int page)
    {
        PreviousPage = previousPage;
        Page = page;
    }

    /// <summary>The page shown before the move; -1 when there was none.</summary>
    public int PreviousPage { get; }

    /// <summary>The page shown now; -1 when the project has no pages.</summary>
    public int Page { get; }
}
