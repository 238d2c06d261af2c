namespace SelsaRel.Ocr;

/// <summary>
/// Where the models live, and how much of it to use.
/// </summary>
public sealed class TesseractOptions
{
    /// <summary>
    /// The folder of the bundled models.
    /// </summary>
    public string TessdataRoot { get; set; } = TesseractOcr.DefaultTessdataRoot;

    /// <summary>
    /// An optional folder of local models.
    /// </summary>
    public string? UserTessdataRoot { get; set; }

    /// <summary>Where recognition results are cached; when unset, caching is off.</summary>
    public string? CacheFolder { get; set; }

    /// <summary>
    /// The most engines that may exist at once; <c>0</c> for the default (bounded by processor count).
    /// </summary>
    public int MaxEngines { get; set; }
}
