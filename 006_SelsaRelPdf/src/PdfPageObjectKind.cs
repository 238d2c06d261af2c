/*
 * The kinds of page object the engine reports from FPDFPageObj_GetType that this part compares
 * against; the values are the engine's own.
 */
namespace SelsaRel.Pdf;

internal enum PdfPageObjectKind
{
    Text = 1,
    Path = 2,
    Image = 3,
}
