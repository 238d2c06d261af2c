namespace SelsaRel.Core.Export;

/// <summary>
/// The Pdfium-only settings of the metadata path (ADR 0012). OCR moved to
/// the top-level <see cref="OcrSettings"/> (ADR 0017); the date format is not a
/// session setting -- it is a persisted app setting read per combine run.
/// </summary>
public sealed class MetadataSettings
{
    /// <summary>
    /// Render the seed source's metadata in the output's Properties panel (ADR 0012).
    /// On by default.
    /// </summary>
    public bool RetainSourceMetadata { get; set; } = true;

    /// <summary>
    /// Copy the seed file's creation and modification dates into the output's file
    /// properties: off by default.
    /// </summary>
    public bool CopyFileDates { get; set; }

    /// <summary>
    /// Re-embed the seed PDF's XMP stream on publish (ADR 0012). On by default.
    /// </summary>
    public bool IncludeXmp { get; set; } = true;
}
