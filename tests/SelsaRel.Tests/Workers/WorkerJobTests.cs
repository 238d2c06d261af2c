/*
 * Workers 2: each job kind runs end to end in a real worker process, on PDFs made with
 * PdfDocumentBuilder.
 */
using System.Security.Cryptography;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Workers;

namespace SelsaRel.Tests.Workers;

/// <summary>
/// Each test instance has its own pool and a one-page source with two lines of text; Dispose stops
/// the pool before deleting the folder it was created over.
/// </summary>
public sealed class WorkerJobTests : IDisposable
{
    private readonly string _source;
    private readonly string _folder;
    private readonly WorkerPool _pool;

    public WorkerJobTests()
    {
        _source = WorkerTestPool.NewPdf(out _folder, "Quarterly report", "Shipping manifest");
        _pool = WorkerTestPool.Create(_folder);
    }

    public void Dispose()
    {
        _pool.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void A_document_written_in_a_worker_has_its_stamps_and_the_reported_digest()
    {
        var output = Path.Combine(_folder, "out", "ABC0001.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var stamp = new PageStamp("ABC0001", StampPosition.BottomRight, 10, 18, false, false, 0);

        // A null metadata plan is passed, so only the page and its stamp are written.
        var written = _pool.ProductionWriter.WriteDocument(output, [new ProductionPage(1, _source, 0, 0, [stamp])],
            null!, FileHashes.Sha256, StampCheck.EveryPage, CancellationToken.None);

        Assert.Equal(new FileInfo(output).Length, written.Length);
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(output)), written.Sha256);
        // The written file is read back through the same pool's text extractor, and the result
        // must hold both the source text and the stamp.
        var text = _pool.TextExtractor.ExtractPageText(2, output, 0);
        Assert.Contains("Quarterly report", text);
        Assert.Contains("ABC0001", text);
    }

    [Fact]
    public async Task Text_and_metadata_come_back_from_a_worker()
    {
        Assert.Contains("Shipping manifest", _pool.TextExtractor.ExtractPageText(1, _source, 0));
        // The count leaves out spaces: 15 + 16 = 31.
        Assert.Equal("Quarterlyreport".Length + "Shippingmanifest".Length,
            await _pool.CountTextLayerCharsAsync(1, _source, 0, JobPriority.Background, CancellationToken.None)
                .WaitAsync(WorkerTestPool.Bound));

        var metadata = _pool.MetadataReader.Read(1, _source);
        Assert.Null(metadata.ReadFailure);
        Assert.Equal(new FileInfo(_source).Length, metadata.FileLength);
        // Sha1 is the lowercase hex SHA-1 of the whole file.
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(_source))), metadata.Sha1);
    }

    [Fact]
    public void Ocr_of_a_text_page_in_a_worker_returns_its_text()
    {
        var result = _pool.Ocr.Recognize(new OcrPageRequest(1, _source, 0, 0),
            new OcrSettings { Source = TextSource.OcrAll, Languages = "eng" }, CancellationToken.None);

        Assert.Null(result.Failure);
        Assert.False(result.FromCache);
        Assert.Contains("Quarterly", result.Text);
        // The first recognition doesn't come from the cache, and afterwards the page counts as
        // cached when checked with settings that set only the languages.
        Assert.True(_pool.IsOcrCached(new OcrPageRequest(1, _source, 0, 0), new OcrSettings { Languages = "eng" }));
    }
}
