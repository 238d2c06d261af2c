namespace SelsaRel.Core.Numbering;

/// <summary>What one number counts: a page, a document, a family, or a name from the source file.</summary>
public enum NumberingLevel
{
    Page = 0,
    Document,
    Family,
    SourceName,
}
