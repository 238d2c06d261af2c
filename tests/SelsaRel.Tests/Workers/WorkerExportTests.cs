/*
 * Workers 2: a production exported over the pool's writer, text extractor, OCR and metadata reader,
 * as the app's WorkerPoolService builds its exporter, gives the files of the in-process export.
 */
using System.Text;
using System.Text.RegularExpressions;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Ocr;
using SelsaRel.Pdf;

namespace SelsaRel.Tests.Workers;

public sealed class WorkerExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selsarel-workers-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task An_export_over_the_pool_gives_the_files_of_the_in_process_export()
    {
        // Both text layers are thick enough to keep, so neither export waits on an in-process OCR.
        var source = Path.Combine(_folder, "source.pdf");
        PdfDocumentBuilder.Create(source, [new PdfPageSpec(612, 792, ["Quarterly report", "Shipping manifest"]),
            new PdfPageSpec(612, 792, ["Invoice 42 for the shipment"])]);
        var session = new ProjectSession();
        session.AddSource(source, 2, new FileInfo(source).Length, File.GetLastWriteTimeUtc(source), null,
            breakAtFirstPage: true);
        session.Project.Export.OutputFolder = Path.Combine(_folder, "pool");
        var pooledSnapshot = session.CreateSnapshot();
        session.Project.Export.OutputFolder = Path.Combine(_folder, "local");
        var localSnapshot = session.CreateSnapshot();

        using (var pool = WorkerTestPool.Create(_folder))
        {
            await new ProductionExporter(pool.ProductionWriter, pool.TextExtractor, pool.Ocr, pool.MetadataReader)
                .ExportAsync(pooledSnapshot, null, CancellationToken.None).WaitAsync(WorkerTestPool.Bound);
        }
        using (var catalog = new PdfSourceCatalog())
        using (var ocr = new TesseractOcr(catalog, new TesseractOptions { TessdataRoot = WorkerTestPool.Tessdata }))
        {
            await new ProductionExporter(new PdfiumProductionWriter(catalog), new PdfiumTextExtractor(catalog), ocr,
                new PdfSourceMetadataReader(catalog)).ExportAsync(localSnapshot, null, CancellationToken.None);
        }

        var pooled = Files(Path.Combine(_folder, "pool"));
        var local = Files(Path.Combine(_folder, "local"));
        Assert.Equal(local.Keys, pooled.Keys);
        Assert.All(local, file => Assert.Equal(file.Value, pooled[file.Key]));
    }

    /// <summary>
    /// Each file by its relative path, without the PDFs' creation times and the IDs made from them;
    /// the export log, which names its times and folder, only by its name.
    /// </summary>
    private static SortedDictionary<string, string> Files(string root)
        => new(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToDictionary(
            path => Path.GetRelativePath(root, path),
            path => path.EndsWith("_export_log.txt", StringComparison.Ordinal)
                ? ""
                : Regex.Replace(Encoding.Latin1.GetString(File.ReadAllBytes(path)), @"D:\d{14}|<[0-9A-F]{32}>", "")),
            StringComparer.Ordinal);
}
