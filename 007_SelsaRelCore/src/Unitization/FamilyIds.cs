/*
 * The family columns of a production as text: a document's parent id and its attachments' ids,
 * shortened for a grid cell, listed in full for a tooltip, or cut after a few with a count of the
 * rest. IsMarkedAttachmentStartingFamily finds the document whose first page is marked as an
 * attachment but which starts a family anyway, because there is no document before it to attach to.
 */
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Unitization;

/// <summary>Parent and attachment ids of a family, as shown in lists.</summary>
public static class FamilyIds
{
    /// <summary>The parent's id of an attachment; empty for any other document.</summary>
    public static string ParentId(NumberingResult numbering, int documentIndex) => numbering.GetParentDocId(documentIndex);

    /// <summary>The ids of a parent's attachments, in order; none for any other document.</summary>
    public static IReadOnlyList<string> AttachIds(NumberingResult numbering, int documentIndex) => numbering.GetAttachmentDocIds(documentIndex);

    /// <summary>The ids joined by "; ", cut to <paramref name="maxLength"/> characters with an ellipsis.</summary>
    public static string CellText(IReadOnlyList<string> ids, int maxLength)
    {
        var text = string.Join("; ", ids);
        return text.Length <= maxLength ? text : text[..Math.Max(0, maxLength - 1)] + "…";
    }

    /// <summary>Every id on a line of its own.</summary>
    public static string ToolTipText(IReadOnlyList<string> ids) => string.Join(Environment.NewLine, ids);

    /// <summary>The first <paramref name="count"/> ids joined by <paramref name="separator"/>, then "and N more" for the rest.</summary>
    public static string ListWithMore(IReadOnlyList<string> ids, int count, string separator)
    {
        var shown = string.Join(separator, ids.Take(count));
        return ids.Count <= count ? shown : shown + separator + "and " + (ids.Count - count).ToString("N0") + " more";
    }

    /// <summary>Whether the document's first page carries an attachment mark although the document starts its family.</summary>
    public static bool IsMarkedAttachmentStartingFamily(IReadOnlyList<PageRecord> pages, UnitizationIndex index, int documentIndex) =>
        documentIndex >= 0 && documentIndex < index.Documents.Count
        && index.Documents[documentIndex] is { IsAttachment: false } document
        && document.FirstPage < pages.Count
        && pages[document.FirstPage].Break == BreakType.Attachment;
}
