namespace SelsaRel.Core.Numbering;

/// <summary>
/// How attachments are named under source names: <see cref="Sequence"/> like any document of
/// their source, <see cref="ParentSuffix"/> as their parent's name plus their ordinal.
/// </summary>
public enum SourceNameAttachments
{
    Sequence = 0,
    ParentSuffix,
}
