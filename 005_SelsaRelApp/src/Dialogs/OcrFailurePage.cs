/*
 * Immutable record of a page whose recognition kept failing, carrying its id, index and technical
 * detail.
 */
namespace SelsaRel.App.Dialogs;

/// <summary>
/// A page whose continuous-OCR attempt failed persistently: the technical detail the dialog's on-hover
/// surface reveals. It carries no user-visible text content, hence no <c>DataType.Text</c> annotation at the seam.
/// </summary>
public sealed record OcrFailurePage(string PageId, int PageIndex, string Detail)
{
    /// <summary>
    /// The text form omits PageIndex.
    /// </summary>
    public override string ToString() => PageId + ", " + Detail;
}
