namespace SelsaRel.Core.Export;

/// <summary>
/// The replacement tokens a user may place in a load-file column value.
///
/// <para><see cref="All"/> is the complete set; <see cref="Offered"/> is the same list without the
/// page-notes token when that feature is not available.</para>
/// </summary>
public static class LoadFileTokens
{
    /// <param name="TakesFormat">Whether the token accepts a <c>:format</c> suffix — dates
    /// (<c>{PDF_CREATED:yyyy-MM-dd}</c>).</param>
    public sealed record TokenInfo(string Name, bool TakesSchema, string Description, bool TakesFormat = false);

    /// <summary>Every token <see cref="LoadFileRecordContext"/> can substitute.</summary>
    public static IReadOnlyList<TokenInfo> All { get; } =
    [
        new("BEGDOC", true, "First page id of the document"),
        new("ENDDOC", true, "Last page id of the document"),
        new("DOCID", true, "The document's own id (equals BEGDOC for page-level schemas)"),
        new("BEGATTACH", true, "First page id of the family"),
        new("ENDATTACH", true, "Last page id of the family"),
        new("PARENTID", true, "Parent's DOCID (attachments only)"),
        new("ATTACHIDS", true, "Attachment DOCIDs, multi-value (parents only)"),
        new("PAGECOUNT", false, "Pages in the document"),
        new("ATTACHCOUNT", false, "Number of attachments (parents only; 0 for attachments)"),
        new("FAMILYPAGECOUNT", false, "Pages in the whole family"),
        new("DOCTYPE", false, "\"Parent\" or \"Attachment\""),
        new("DOCNUMBER", false, "1-based document sequence in this export"),
        new("FAMILYNUMBER", false, "1-based family sequence in this export"),
        new("CUSTODIAN", false, "Custodian(s) of the source file(s), multi-value"),
        new("SOURCEFILE", false, "Source PDF file name(s), multi-value"),
        new("SOURCEPATH", false, "Source PDF full path(s), multi-value"),
        new("SOURCEPAGES", false, "Source page ranges, e.g. file.pdf:1-5"),
        new("PDFPATH", false, "Relative path of the produced PDF (first file in per-page mode)"),
        new("TEXTPATH", false, "Relative path of the extracted-text file"),
        new("VOLUME", false, "Volume name"),
        new("FLAGGED", false, "Y when any page in the document is flagged"),
        new("NOTES", false, "Page notes in the document, multi-value"),
        new("TITLE", false, "Document title (Edit › Document title, or its bookmark when auto-unitized)"),
        new("PDF_TITLE", false, "Title in the source PDF's metadata"),
        new("PDF_AUTHOR", false, "Author in the source PDF's metadata"),
        new("PDF_SUBJECT", false, "Subject in the source PDF's metadata"),
        new("PDF_KEYWORDS", false, "Keywords in the source PDF's metadata"),
        new("PDF_CREATOR", false, "Application that created the source PDF's content (metadata)"),
        new("PDF_PRODUCER", false, "Application that produced the source PDF (metadata)"),
        new("PDF_CREATED", false, "Creation date in the source PDF's metadata, e.g. {PDF_CREATED:yyyy-MM-dd HH:mm}", true),
        new("PDF_MODIFIED", false, "Modification date in the source PDF's metadata", true),
        new("FILE_CREATED", false, "Source file's created date (file system, local time)", true),
        new("FILE_MODIFIED", false, "Source file's modified date (file system, local time)", true),
        new("FILESIZE", false, "Source file size in bytes"),
        new("MD5", false, "MD5 hash of the source file (lower-case hex)"),
        new("SHA1", false, "SHA-1 hash of the source file (lower-case hex)"),
    ];

    /// <summary>What the token chooser offers — every token, except the page-notes token when page
    /// notes are not available.</summary>
    public static IReadOnlyList<TokenInfo> Offered { get; } = All.Where(t =>
        ProductFeatures.PageNotes || t.Name != "NOTES").ToArray();
}
