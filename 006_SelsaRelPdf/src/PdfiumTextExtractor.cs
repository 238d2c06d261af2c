/*
 * Reads a page's text layer through PDFium's text API: the source is opened (or reused) in the
 * shared catalog, the page is loaded without taking a slot in the catalog's page cache, and its
 * characters are read in one call. Everything runs under the process-wide PDFium lock.
 */
using SelsaRel.Core.Export;
using SelsaRel.Pdf.Interop;

namespace SelsaRel.Pdf;

/// <summary>Extracts the digital text layer of source pages with PDFium.</summary>
public sealed class PdfiumTextExtractor : ITextExtractor
{
    private readonly PdfSourceCatalog _catalog;

    public PdfiumTextExtractor(PdfSourceCatalog catalog) =>
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));

    /// <summary>The page's text in reading order as PDFium extracts it; empty for a page without text.</summary>
    public unsafe string ExtractPageText(int sourceId, string sourcePath, int sourcePageIndex)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);
        using (PdfiumLibrary.Enter())
        {
            var source = _catalog.OpenLocked(sourceId, sourcePath);
            var page = _catalog.GetPageLocked(source, sourcePageIndex, cache: false, out bool owned);
            try
            {
                var textPage = PdfiumNative.FPDFText_LoadPage(page);
                if (textPage == IntPtr.Zero)
                    throw new InvalidDataException($"The text of page {sourcePageIndex + 1} of '{source.Path}' could not be read.");
                try
                {
                    int count = PdfiumNative.FPDFText_CountChars(textPage);
                    if (count <= 0)
                        return "";

                    // One more for the terminator, which the returned count includes.
                    var text = new char[count + 1];
                    int written;
                    fixed (char* buffer = text)
                        written = PdfiumNative.FPDFText_GetText(textPage, 0, count, buffer);
                    return new string(text, 0, Math.Clamp(written - 1, 0, count));
                }
                finally
                {
                    PdfiumNative.FPDFText_ClosePage(textPage);
                }
            }
            finally
            {
                if (owned) PdfiumNative.FPDF_ClosePage(page);
            }
        }
    }
}
