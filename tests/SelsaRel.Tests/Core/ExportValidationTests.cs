/*
 * Runs ProductionExporter.Validate on snapshots of one session while changing one export setting
 * at a time. A valid setup has no errors, an empty output folder gives a single 'Choose an output
 * folder.' issue of Error severity, and an unknown DAT encoding gives a single error that names
 * the encodings allowed.
 */
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Pdf;

namespace SelsaRel.Tests.Core;

/// <summary>The export's preflight through <see cref="ProductionExporter"/>.</summary>
public sealed class ExportValidationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selsarel-validate-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void MissingOutputFolderOrUnknownEncodingBlocksAndAValidProjectHasNothingThatBlocks()
    {
        string source = Path.Combine(_folder, "a.pdf");
        // The file is plain text rather than a PDF: the preflight only needs the path to exist,
        // and the page count and size come from AddSource's arguments.
        File.WriteAllText(source, "the preflight only looks for the file");
        var session = new ProjectSession();
        session.AddSource(source, 2, 40, DateTime.UnixEpoch, null, breakAtFirstPage: true);
        session.Project.Export.OutputFolder = Path.Combine(_folder, "out");
        session.Project.Export.Ocr.Source = TextSource.TextLayerOnly;     // no OCR engine here

        using var catalog = new PdfSourceCatalog();
        var exporter = new ProductionExporter(new PdfiumProductionWriter(catalog), new PdfiumTextExtractor(catalog));
        var valid = exporter.Validate(session.CreateSnapshot());
        // If the assert fails, its message joins every error with ' | ' so the whole list shows at
        // once.
        Assert.False(valid.HasErrors, string.Join(" | ", valid.Errors.Select(e => e.Message)));

        session.Project.Export.OutputFolder = "";
        var missing = exporter.Validate(session.CreateSnapshot());
        Assert.Equal(IssueSeverity.Error, Assert.Single(missing.Issues, i => i.Message == "Choose an output folder.").Severity);

        // The output folder is set back first, so the encoding error is the only one left.
        session.Project.Export.OutputFolder = Path.Combine(_folder, "out");
        session.Project.Export.LoadFile.Dat.Encoding = "klingon-8";
        var unknownEncoding = exporter.Validate(session.CreateSnapshot());
        Assert.Equal("DAT: unknown encoding 'klingon-8'. Use utf-8, utf-16 or windows-1252.", Assert.Single(unknownEncoding.Errors).Message);
    }
}
