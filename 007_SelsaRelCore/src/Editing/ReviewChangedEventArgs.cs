/*
 * Carries the page a review change concerns and whether it was an edit, both fixed at construction
 * for event subscribers.
 */
namespace SelsaRel.Core.Editing;

/// <summary>What the review surface needs to settle: which page and whether the change was an edit.</summary>
public sealed class ReviewChangedEventArgs : EventArgs
{
    public ReviewChangedEventArgs(int page, bool isEdit)
    {
        Page = page;
        IsEdit = isEdit;
    }

    public int Page { get; }
    public bool IsEdit { get; }
}
