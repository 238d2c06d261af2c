namespace SelsaRel.Core.Unitization;

/// <summary>A document's place in its family: the parent of attachments, an attachment, or a document on its own.</summary>
public enum DocumentRelation
{
    None = 0,
    Standalone,
    Parent,
    Attachment,
}
