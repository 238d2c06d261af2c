/*
 * Builds a PDF from ordered page specs with PDFium: it creates an empty document, adds each page
 * with its text laid out from the top down, saves to the file and then closes the document. Every
 * native call runs inside a using scope from PdfiumLibrary.Enter(), taken separately for creation,
 * for each page, for saving and for closing, and AddPageLocked is only called inside such a scope.
 */
using SelsaRel.Pdf.Interop;

namespace SelsaRel.Pdf;

/// <summary>
/// Creates simple single-column PDF payloads through PDFium text objects.
/// </summary>
public static class PdfDocumentBuilder
{
    /// <summary>
    /// All values are PDF points; on a 792-high page the first baseline is at 792 - 36 - 14 = 742,
    /// the next at 725.
    /// </summary>
    internal const float FontSize = 14f;
    internal const float LineHeight = 17f;
    internal const float Margin = 36f;

    /// <summary>
    /// Creates a PDF file containing one page per specification.
    /// </summary>
    /// <param name="path">Destination path.</param>
    /// <param name="pages">Ordered page specifications.</param>
    public static void Create(string path, IReadOnlyList<PdfPageSpec> pages)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(pages);

        string fullPath = Path.GetFullPath(path);

        nint document;
        using (PdfiumLibrary.Enter()) { document = PdfiumNative.FPDF_CreateNewDocument(); }
        if (document == 0)
        {
            throw new InvalidOperationException("PDFium could not create a document.");
        }

        // The finally closes the document even if a page, opening the file or saving throws; by
        // then FileMode.Create may already have created the file.
        try
        {
            for (int i = 0; i < pages.Count; i++)
            {
                using (PdfiumLibrary.Enter())
                {
                    // The list index is the insert position, so pages appear in list order.
                    AddPageLocked(document, i, pages[i]);
                }
            }

            using FileStream stream = new(
                fullPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024);
            using (PdfiumLibrary.Enter()) { PdfSaver.Save(document, stream); }
        }
        finally
        {
            using (PdfiumLibrary.Enter()) { PdfiumNative.FPDF_CloseDocument(document); }
        }
    }

    private static void AddPageLocked(nint document, int index, PdfPageSpec spec)
    {
        // The negated form also rejects NaN, since every NaN comparison is false.
        if (!(spec.Width > 0f) || !(spec.Height > 0f))
        {
            throw new ArgumentOutOfRangeException(
                nameof(spec), $"Page {index + 1} needs a positive width and height.");
        }

        nint page = PdfiumNative.FPDFPage_New(document, index, spec.Width, spec.Height);
        if (page == 0)
        {
            throw new InvalidOperationException($"PDFium could not create page {index + 1}.");
        }

        try
        {
            double y = spec.Height - Margin - FontSize;
            foreach (string line in spec.Lines)
            {
                // Null or empty lines draw nothing but still take up a line through the step
                // below.
                if (!string.IsNullOrEmpty(line))
                {
                    nint text = PdfiumNative.FPDFPageObj_NewTextObj(document, "Helvetica", FontSize);
                    if (text == 0) { throw new InvalidOperationException("PDFium could not create a text object."); }
                    if (PdfiumNative.FPDFText_SetText(text, line) == 0)
                    {
                        // The object is not yet in the page, so it is destroyed here.
                        PdfiumNative.FPDFPageObj_Destroy(text);
                        throw new InvalidOperationException($"Text '{line}' could not be set.");
                    }

                    // The identity matrix with a translation puts the baseline origin at (Margin,
                    // y).
                    PdfiumNative.FPDFPageObj_Transform(text, 1.0, 0.0, 0.0, 1.0, Margin, y);
                    if (PdfiumNative.FPDFPage_InsertObject(page, text) == 0)
                    {
                        throw new InvalidOperationException("PDFium could not add a text object.");
                    }
                }

                y -= LineHeight;
            }

            // Maps any int to 0–3, e.g. -1 gives ((-1 % 4) + 4) % 4 = 3 and 5 gives 1.
            PdfiumNative.FPDFPage_SetRotation(page, ((spec.Rotate % 4) + 4) % 4);
            // Writes the inserted objects into the page content; without this call they would not
            // be saved.
            if (PdfiumNative.FPDFPage_GenerateContent(page) == 0)
            {
                throw new InvalidOperationException($"PDFium could not write the content of page {index + 1}.");
            }
        }
        finally
        {
            PdfiumNative.FPDF_ClosePage(page);
        }
    }
}
