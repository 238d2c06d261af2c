/*
 * Evaluates load-file field templates over a ten-page project split into two documents. An unknown
 * token is caught both by LoadFileTemplate.Validate and by ExportValidator. The Relativity
 * preset's fields are compiled once and evaluated per document through one LoadFileRecordContext,
 * which is moved between records.
 */
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;

namespace SelsaRel.Tests.Core;

public sealed class LoadFileTests
{
    /// <summary>Ten pages of one source, documents at pages 1 and 5.</summary>
    private static ProjectSession TwoDocuments()
    {
        var session = new ProjectSession();
        // Custodian Smith, with breakAtFirstPage opening a document at page 0.
        session.AddSource("/in/a.pdf", 10, 1000, DateTime.UnixEpoch, "Smith", breakAtFirstPage: true);
        // Page index 4 is the fifth page, so the documents cover pages 1-4 and 5-10 counting from
        // one.
        session.SetBreak(4, BreakType.Document);
        return session;
    }

    /// <summary>
    /// The numbering schema names, which Validate and Compile take along with the template.
    /// </summary>
    private static string[] SchemaNames(ProjectSnapshot snapshot) => [.. snapshot.Numberings.Select(n => n.Schema.Name)];

    [Fact]
    public void UnknownTokenIsReportedByValidateAndBeforeExport()
    {
        var session = TwoDocuments();
        session.Project.Export.LoadFile.Fields.Add(new LoadFileField("BAD", "{BEGDOC}{NOPE}"));
        var snapshot = session.CreateSnapshot();

        // BEGDOC is accepted, and only NOPE is reported.
        Assert.Equal(["Unknown token {NOPE}."], LoadFileTemplate.Validate("{BEGDOC}{NOPE}", SchemaNames(snapshot)));
        // With no text extractor, OCR or metadata reader, the unknown token still gives an error
        // naming both the field and the token.
        var result = ExportValidator.Validate(snapshot, hasTextExtractor: false, ocr: null, hasMetadataReader: false);
        Assert.Contains(result.Errors, e => e.Message.Contains("'BAD'") && e.Message.Contains("{NOPE}"));
    }

    [Fact]
    public void RelativityPresetProducesItsFieldsAndMoveToReadsTheNextDocument()
    {
        var snapshot = TwoDocuments().CreateSnapshot();
        var profile = LoadFilePresets.Relativity();
        var context = new LoadFileRecordContext(snapshot, textExported: false);

        // Each field is compiled once and then evaluated against whichever document the context is
        // on.
        var templates = profile.Fields.ToDictionary(f => f.Header, f => LoadFileTemplate.Compile(f.Template, SchemaNames(snapshot)));
        var record = templates.ToDictionary(t => t.Key, t => t.Value.Evaluate(context));

        Assert.Equal(
            ["BEGBATES", "ENDBATES", "BEGATTACH", "ENDATTACH", "PARENTBATES", "ATTACHBATES", "PAGECOUNT", "CUSTODIAN", "SOURCEFILE", "NATIVEPATH", "TEXTPATH"],
            record.Keys);
        // For the first document: ids ABC0000001 to ABC0000004 over 4 pages, and the source file
        // name without its folder.
        Assert.Equal(("ABC0000001", "ABC0000004", "4", "Smith", "a.pdf"),
            (record["BEGBATES"], record["ENDBATES"], record["PAGECOUNT"], record["CUSTODIAN"], record["SOURCEFILE"]));
        // The native path is filled in, while TEXTPATH stays empty because textExported is false.
        Assert.Equal(@"IMAGES\0001\ABC0000001.pdf", record["NATIVEPATH"]);
        Assert.Equal("", record["TEXTPATH"]);

        // MoveTo(1) moves to the second document, pages 5 to 10: six pages, ABC0000005 to
        // ABC0000010.
        context.MoveTo(1);
        Assert.Equal(("ABC0000005", "ABC0000010", "6"),
            (templates["BEGBATES"].Evaluate(context), templates["ENDBATES"].Evaluate(context), templates["PAGECOUNT"].Evaluate(context)));
    }
}
