/*
 * Runs TesseractOcr against an installed Tesseract 5 and its English model. The tests cover
 * probing the engine, recognising a rendered line with a disk cache, returning empty results for
 * blank pages, stopping on cancellation and checking OCR settings. Each test makes PDFs through
 * PdfTestFiles and opens them through the PdfSourceCatalog that TesseractOcr renders from; the
 * catalog is disposed before the files.
 */
using SelsaRel.Core.Export;
using SelsaRel.Ocr;
using SelsaRel.Ocr.Interop;
using SelsaRel.Pdf;
using SelsaRel.Tests.Pdf;

namespace SelsaRel.Tests.Ocr;

/// <summary>
/// <see cref="TesseractOcr"/> as the workers build it, over Debian's Tesseract 5 and its eng model.
/// </summary>
public sealed class TesseractOcrTests : IDisposable
{
    private const string Tessdata = "/usr/share/tesseract-ocr/5/tessdata";
    private const string Line = "The quick brown fox jumps over the lazy dog";

    private readonly PdfTestFiles _files = new();
    private readonly PdfSourceCatalog _catalog = new();

    public void Dispose()
    {
        _catalog.Dispose();
        _files.Dispose();
    }

    /// <summary>
    /// Allows one engine, and sets a cache folder when the test passes one.
    /// </summary>
    private TesseractOcr NewOcr(string? cacheFolder = null) => new(_catalog, new TesseractOptions
    {
        TessdataRoot = Tessdata,
        CacheFolder = cacheFolder,
        MaxEngines = 1,
    });

    /// <summary>
    /// Settings default to OcrAll with eng at 300 dpi unless a test overrides the language or
    /// resolution.
    /// </summary>
    private static OcrSettings Settings(string languages = "eng", int dpi = 300) =>
        new() { Source = TextSource.OcrAll, Languages = languages, Dpi = dpi };

    /// <summary>
    /// Writes a one-page PDF named after the source id and builds a request for that source.
    /// </summary>
    private OcrPageRequest Page(int sourceId, PdfPageSpec page) =>
        new(sourceId, _files.Create(sourceId + ".pdf", page), 0, 0);

    [Fact]
    public void Probe_ReportsTesseract5_AndEnglishModel()
    {
        OcrAvailability availability = TesseractOcr.Probe();
        using var ocr = NewOcr();

        Assert.True(availability.IsAvailable, availability.Error);
        Assert.StartsWith("5.", availability.EngineVersion);
        Assert.Contains("eng", ocr.AvailableLanguages());
    }

    [Fact]
    public void Recognize_ReadsTheLine_ThenServesItFromTheCache()
    {
        var request = Page(1, new PdfPageSpec(400, 90, [Line]));
        using var ocr = NewOcr(Path.Combine(_files.Folder, "cache"));

        OcrPageResult first = ocr.Recognize(request, Settings(), CancellationToken.None);
        // The same request and settings run a second time on the instance that has the cache
        // folder.
        OcrPageResult second = ocr.Recognize(request, Settings(), CancellationToken.None);

        Assert.Null(first.Failure);
        Assert.Contains(Line, first.Text);
        // A cleanly rendered line is expected to read with a mean confidence of at least 80.
        Assert.InRange(first.MeanConfidence, 80, 100);
        Assert.False(first.FromCache);
        Assert.True(second.FromCache);
        // The cached result carries the same text and confidence as the first reading.
        Assert.Equal((first.Text, first.MeanConfidence), (second.Text, second.MeanConfidence));
    }

    [Fact]
    public void Recognize_BlankPage_IsEmptyWithoutRecognising()
    {
        var request = Page(2, new PdfPageSpec(400, 90, []));
        using var ocr = NewOcr();
        // OcrRasterizer.Render takes an engine, so one is built for the same data folder and
        // language.
        using var engine = TesseractEngine.Create(new EngineKey(Tessdata, "eng"), NativePath.Encode(Tessdata)!);

        OcrPageResult result = ocr.Recognize(request, Settings(), CancellationToken.None);
        GrayPage page = OcrRasterizer.Render(_catalog, new PageRenderer(_catalog), request, 300, engine, CancellationToken.None);

        // A page with no text gives empty text, zero confidence and no failure, and the rasterised
        // page reports IsBlank.
        Assert.Equal((string.Empty, 0, null), (result.Text, result.MeanConfidence, result.Failure));
        Assert.True(page.IsBlank);
    }

    [Fact]
    public void Recognize_Cancelled_EndsWithCancellation()
    {
        // Forty lines on a full letter-size page keep recognition busy, so the 200 millisecond
        // timeout fires while the work is under way.
        var request = Page(3, new PdfPageSpec(612, 792, Enumerable.Repeat(Line, 40).ToArray()));
        using var ocr = NewOcr();
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        // ThrowsAny also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => ocr.Recognize(request, Settings(), cancel.Token));
    }

    [Fact]
    public void CheckSettings_RejectsUnknownLanguageAndDpiOutOfRange()
    {
        using var ocr = NewOcr();

        // An unknown language and a dpi outside 150 to 600 each produce a message, and the second
        // message quotes the value given, 100.
        Assert.StartsWith("No OCR model for xyz.", ocr.CheckSettings(Settings(languages: "xyz")));
        Assert.StartsWith("The OCR resolution must be between 150 and 600 dpi (it is 100).",
            ocr.CheckSettings(Settings(dpi: 100)));
    }
}
