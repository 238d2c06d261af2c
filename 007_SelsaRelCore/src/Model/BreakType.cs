namespace SelsaRel.Core.Model;

/// <summary>The mark on a page: it starts a document, an attachment, or nothing. Saved as its
/// number.</summary>
public enum BreakType
{
    None = 0,
    Document,
    Attachment,
}
