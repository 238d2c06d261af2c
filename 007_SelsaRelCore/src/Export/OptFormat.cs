/*
 * Writes one .opt row per page of a document, in page order. Page ids come from the primary
 * numbering and image paths from the layout.
 */
using System.Globalization;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Export;

/// <summary>
/// The Concordance image-load (.opt) format, keyed on the page ids.
///
/// Comma-delimited (CRLF rows), no quoting, and no trailing comma after the page-count column.
/// </summary>
internal static class OptFormat
{
    public static void WriteDocument(
        TextWriter writer,
        DocumentUnit doc,
        NumberingResult primary,
        ExportLayout layout,
        string volumeName,
        OptMultiPageStyle style)
    {
        /* In document mode the whole document references one PDF, so every page row carries the
         * document's path; in page mode each page row carries its own page image. The document
         * break flag and the page count go on the first row only. */
        string? documentPath = layout.PerPage
            ? null
            : layout.ToLoadFilePath(layout.GetDocumentImagePath(doc.Index));

        // Example: a three-page document in first-only style writes "ID1,VOL,path,Y,,,3", then
        // "ID2,VOL,,,,," and "ID3,VOL,,,,,", so every row has seven columns.
        for (int i = 0; i < doc.PageCount; i++)
        {
            // PageAt maps the document-relative ordinal to the page number used for the id and the
            // page image path.
            int page = doc.PageAt(i);
            bool isFirst = i == 0;

            writer.Write(primary.GetPageId(page));
            writer.Write(',');
            // The volume name is written as given, with no quoting.
            writer.Write(volumeName);
            writer.Write(',');

            /* "All pages" repeats the path on every row; otherwise it is left blank on the rest. */
            if (isFirst || style == OptMultiPageStyle.AllPages)
                writer.Write(documentPath ?? layout.ToLoadFilePath(layout.GetPageImagePath(page)));

            if (isFirst)
            {
                writer.Write(",Y,,,");
                writer.Write(doc.PageCount.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // Continuation rows leave the break flag and the page count empty.
                writer.Write(",,,,");
            }

            /* No trailing comma: the last column is the page count. */
            writer.Write("\r\n");
        }
    }
}
