/*
 * Runs full exports of a small generated project through ProductionExporter with the PDFium writer
 * and text extractor, then checks the files on disk: per-document PDFs under IMAGES, text under
 * TEXT, and the DAT and OPT load files plus a JSON manifest with its sha256 sidecar under DATA.
 * Each test builds the same three-document session from two freshly written two-page PDFs in its
 * own temporary folder. Dispose releases the shared PdfSourceCatalog and then deletes that folder.
 * Other runs cover the split-name layout, cancellation part-way through, and a source deleted
 * before export.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Pdf;

namespace SelsaRel.Tests.Core;

/// <summary>Exports through <see cref="ProductionExporter"/> with the PDFium writer and text extractor.</summary>
public sealed class ExportRunTests : IDisposable
{
    /// <summary>
    /// One folder per test, since xUnit creates a new instance of the class for each test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("selsarel-export-").FullName;
    /// <summary>
    /// Shared by the writer and extractor of every exporter this class makes, and disposed before
    /// the folder is deleted.
    /// </summary>
    private readonly PdfSourceCatalog _catalog = new();

    public void Dispose()
    {
        _catalog.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private string Out => Path.Combine(_folder, "out");

    /// <summary>
    /// Makes a new exporter on each call, with both of its parts reading through _catalog.
    /// </summary>
    private ProductionExporter Exporter() => new(new PdfiumProductionWriter(_catalog), new PdfiumTextExtractor(_catalog));

    /// <summary>Two 2-page PDFs, three documents: A's two pages, then each page of B.</summary>
    private ProjectSession ThreeDocuments()
    {
        var session = new ProjectSession();
        foreach (string name in new[] { "Alpha", "Beta" })
        {
            string path = Path.Combine(_folder, name + ".pdf");
            PdfDocumentBuilder.Create(path, [new PdfPageSpec(612, 792, [name + " one"]), new PdfPageSpec(612, 792, [name + " two"])]);
            // breakAtFirstPage opens a document at each source's first page, so Alpha's pages 0-1
            // form one document and Beta's start at page 2.
            session.AddSource(path, 2, new FileInfo(path).Length, File.GetLastWriteTimeUtc(path), null, breakAtFirstPage: true);
        }
        // A further break at page 3, Beta's second page, splits Beta into two one-page documents,
        // giving 2 + 1 + 1 pages.
        session.SetBreak(3, BreakType.Document);
        session.Project.Export.OutputFolder = Out;
        // Text comes from the PDF text layer only, so no OCR engine is needed.
        session.Project.Export.Ocr.Source = TextSource.TextLayerOnly;
        return session;
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the file's bytes, the form the manifest and its sidecar both use.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task ProductionWritesStampedPdfsLoadFilesTextAndAManifestOfEveryFile()
    {
        var session = ThreeDocuments();
        // With the JSON load file turned on, the run writes the VOL001.json manifest checked
        // below.
        session.Project.Export.LoadFile.Json.Enabled = true;

        var result = await Exporter().ExportAsync(session.CreateSnapshot(), null, CancellationToken.None);

        string volume = Path.Combine(Out, "VOL001");
        // Output goes into VOL001 under the chosen folder, with 3 documents over 4 pages.
        Assert.Equal((volume, 3, 4), (result.VolumeFolder, result.DocumentCount, result.PageCount));
        using var reader = new PdfSourceCatalog();
        var text = new PdfiumTextExtractor(reader);
        // Bates ids of each document's pages; page ids run on from ABC0000001 across documents,
        // and each PDF is named for its first page's id.
        string[][] pdfs = [["ABC0000001", "ABC0000002"], ["ABC0000003"], ["ABC0000004"]];
        for (int d = 0; d < pdfs.Length; d++)
        {
            string pdf = Path.Combine(volume, "IMAGES", "0001", pdfs[d][0] + ".pdf");
            Assert.Equal(pdfs[d].Length, PdfSourceCatalog.GetPageCount(pdf));
            // Each page's id is found in that page's text, read back through a second catalog.
            for (int p = 0; p < pdfs[d].Length; p++)
                Assert.Contains(pdfs[d][p], text.ExtractPageText(100 + d, pdf, p));
        }

        string[] dat = File.ReadAllLines(Path.Combine(volume, "DATA", "VOL001.dat"));
        Assert.Equal(["ABC0000001 ABC0000002", "ABC0000003 ABC0000003", "ABC0000004 ABC0000004"],
            dat.Skip(1).Select(row => string.Join(" ", row.Split('\u0014').Take(2).Select(v => v.Trim('þ')))));
        // The OPT has one line per page; only a document's first page carries the image path, Y
        // and the page count, so ABC0000002's fields are empty.
        Assert.Equal(
            [@"ABC0000001,VOL001,IMAGES\0001\ABC0000001.pdf,Y,,,2", "ABC0000002,VOL001,,,,,",
             @"ABC0000003,VOL001,IMAGES\0001\ABC0000003.pdf,Y,,,1", @"ABC0000004,VOL001,IMAGES\0001\ABC0000004.pdf,Y,,,1"],
            File.ReadAllLines(Path.Combine(volume, "DATA", "VOL001.opt")));
        // Pages in a document's text file are separated by a form feed; line breaks are removed
        // before the comparison.
        Assert.Equal("Alpha one\fAlpha two", File.ReadAllText(Path.Combine(volume, "TEXT", "0001", "ABC0000001.txt")).Replace("\r", "").Replace("\n", ""));

        string manifest = Path.Combine(volume, "DATA", "VOL001.json");
        // The sidecar holds the manifest's hash, two spaces and the file name, the line format
        // sha256sum prints.
        Assert.Equal(Sha256(manifest) + "  VOL001.json\n", File.ReadAllText(manifest + ".sha256"));
        using (var schema = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(volume, "DATA", ProductionManifest.SchemaFileName))))
            Assert.Equal(ProductionManifest.SchemaId, schema.RootElement.GetProperty("$id").GetString());
        using var json = JsonDocument.Parse(File.ReadAllBytes(manifest));
        // Collects every path and sha256 the manifest lists: each document's PDFs and text file,
        // plus the load files.
        var listed = json.RootElement.GetProperty("families").EnumerateArray()
            .SelectMany(f => f.GetProperty("documents").EnumerateArray())
            .SelectMany(d => d.GetProperty("pdfFiles").EnumerateArray().Append(d.GetProperty("textFile")))
            .Concat(json.RootElement.GetProperty("loadFiles").EnumerateArray())
            .ToDictionary(file => file.GetProperty("path").GetString()!, file => file.GetProperty("hashes").GetProperty("sha256").GetString());
        // Hashes what is actually on disk under IMAGES and TEXT, plus the DAT and OPT, keyed by
        // volume-relative path with forward slashes to match the manifest; equal dictionaries mean
        // no file is missing or extra and every hash agrees.
        var produced = Directory.EnumerateFiles(Path.Combine(volume, "IMAGES"), "*", SearchOption.AllDirectories)
            .Concat(Directory.EnumerateFiles(Path.Combine(volume, "TEXT"), "*", SearchOption.AllDirectories))
            .Concat([Path.Combine(volume, "DATA", "VOL001.dat"), Path.Combine(volume, "DATA", "VOL001.opt")])
            .ToDictionary(file => Path.GetRelativePath(volume, file).Replace('\\', '/'), Sha256);
        Assert.Equal(produced.OrderBy(f => f.Key), listed.OrderBy(f => f.Key));
    }

    [Fact]
    public async Task SplitNameProjectWritesItsNamedPdfs()
    {
        var session = ThreeDocuments();
        // SplitName mode with a flat layout writes each document as a PDF named for its title,
        // straight into the output folder.
        session.Project.Mode = ProjectMode.SplitName;
        session.Project.Export.SplitName = new SplitNameSettings { Layout = SplitNameLayout.Flat };
        session.Project.Export.ExportText = false;
        string[] names = ["Contract", "Letter", "Memo"];
        for (int d = 0; d < names.Length; d++)
            session.SetDocumentTitle(d, names[d]);

        var result = await Exporter().ExportAsync(session.CreateSnapshot(), null, CancellationToken.None);

        Assert.Equal(3, result.ImageFileCount);
        // The page counts follow the 2 + 1 + 1 split from ThreeDocuments.
        Assert.Equal([2, 1, 1], names.Select(name => PdfSourceCatalog.GetPageCount(Path.Combine(Out, name + ".pdf"))));
    }

    /// <summary>Cancels the run as soon as the first PDF is reported written.</summary>
    private sealed class CancelOnPdf(CancellationTokenSource cancellation) : IProgress<ExportProgress>
    {
        /// <summary>
        /// Cancels at the first report from the Pdfs stage, while PDFs are being written.
        /// </summary>
        public void Report(ExportProgress value)
        {
            if (value.Stage == ExportStage.Pdfs)
                cancellation.Cancel();
        }
    }

    [Fact]
    public async Task CancelledExportReportsCancelledAndLeavesNoManifest()
    {
        var session = ThreeDocuments();
        session.Project.Export.LoadFile.Json.Enabled = true;
        using var cancellation = new CancellationTokenSource();

        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Exporter().ExportAsync(session.CreateSnapshot(), new CancelOnPdf(cancellation), cancellation.Token));

        // After cancellation neither the manifest nor the DAT exists.
        Assert.False(File.Exists(Path.Combine(Out, "VOL001", "DATA", "VOL001.json")));
        Assert.False(File.Exists(Path.Combine(Out, "VOL001", "DATA", "VOL001.dat")));
    }

    [Fact]
    public async Task ExportOfAMissingSourceFailsNamingIt()
    {
        var session = ThreeDocuments();
        // Beta's file backs both the second and third documents, and it is deleted after the
        // session was built from it.
        string missing = session.Project.Sources[1].Path;
        File.Delete(missing);

        // The run fails in validation with ExportValidationException, whose Result lists an error
        // naming the missing path.
        var failure = await Assert.ThrowsAsync<ExportValidationException>(() =>
            Exporter().ExportAsync(session.CreateSnapshot(), null, CancellationToken.None));

        Assert.Contains(failure.Result.Errors, e => e.Message.Contains(missing));
    }
}
