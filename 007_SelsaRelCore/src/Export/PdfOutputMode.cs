namespace SelsaRel.Core.Export;

/// <summary>Whether a production writes one PDF per document or one per page.</summary>
public enum PdfOutputMode
{
    PerDocument = 0,
    PerPage,
}
