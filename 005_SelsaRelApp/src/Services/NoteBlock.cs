namespace SelsaRel.App.Services;

/// <summary>
/// Block-level structure within a release-notes entry.
/// </summary>
public enum NoteBlockKind
{
    /// <summary>
    /// A heading such as <c>## Bug fixes</c>.
    /// </summary>
    Heading,

    /// <summary>
    /// Ordinary prose.
    /// </summary>
    Paragraph,

    /// <summary>
    /// An item within a bullet or numbered list.
    /// </summary>
    Bullet,
}

/// <summary>
/// A block-level unit within a release-notes entry. <see cref="Marker"/> holds a list item's
/// bullet glyph or item number and is empty everywhere else.
/// </summary>
public sealed record NoteBlock(
    NoteBlockKind Kind,
    int Level,
    IReadOnlyList<NoteInline> Inlines,
    string Marker = "")
{
    /// <summary>
    /// The block's text with all formatting stripped.
    /// </summary>
    public string PlainText => string.Concat(Inlines.Select(i => i.Text));
}
