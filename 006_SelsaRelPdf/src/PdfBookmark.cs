/*
 * Immutable bookmark record holding a title, a nesting level and a page index.
 */
namespace SelsaRel.Pdf;

public sealed record PdfBookmark(string Title, int Level, int PageIndex);
