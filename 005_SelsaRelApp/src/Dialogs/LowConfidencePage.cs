/*
 * Names a page flagged for review; its string form is PageId alone.
 */
namespace SelsaRel.App.Dialogs;

/// <summary>
/// One page judged to need a human look.
/// </summary>
public sealed record LowConfidencePage(string PageId, int? PageIndex)
{
    public override string ToString() => PageId;
}
