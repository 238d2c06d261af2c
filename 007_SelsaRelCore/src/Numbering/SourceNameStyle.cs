namespace SelsaRel.Core.Numbering;

/// <summary>
/// How a source-name document is named: <see cref="Number"/> the file name and a sequence,
/// <see cref="FileTitle"/> the file name and the document's title, <see cref="Custom"/> a template.
/// </summary>
public enum SourceNameStyle
{
    Number = 0,
    FileTitle,
    Custom,
}
