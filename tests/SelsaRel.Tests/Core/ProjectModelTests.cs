/*
 * Covers the project model around ProjectSession. Projects are saved through ProjectSerializer,
 * once from the model and once from a captured ProjectState, and loaded back. The tests also cover
 * refusal of unknown modes and newer formats, NewProjectSetup's input checks, how breaks and
 * exclusions form documents and families with their Bates ids, and undo and redo. Tests start from
 * a ten-page source with a break at its first page, and compare results as compact strings built
 * by Pages and Units, so one assert checks every page or document.
 */
using System.Text.RegularExpressions;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Persistence;

namespace SelsaRel.Tests.Core;

public sealed class ProjectModelTests : IDisposable
{
    /// <summary>
    /// A temporary folder per test for the .unitize files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selsarel-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A session with one 10-page source, as the app builds it on import.</summary>
    private static ProjectSession TenPages()
    {
        var session = new ProjectSession();
        // The custodian has spaces around it; the round-trip test expects it back as Smith.
        session.AddSource("/in/a.pdf", 10, 1000, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), " Smith ", breakAtFirstPage: true);
        return session;
    }

    /// <summary>
    /// Every stored page field joined into one string, so two projects compare in a single assert.
    /// </summary>
    private static string Pages(UnitizationProject p)
        => string.Join(";", p.Pages.Select(r => $"{r.SourceId},{r.SourcePageIndex},{r.Break},{r.QuarterTurns},{r.Excluded},{r.Flagged},{r.Reviewed},{r.Title},{r.Note}"));

    /// <summary>
    /// Each document as its zero-based first-last pages, f and its family index, and a trailing a
    /// for an attachment, e.g. 5-7f1a.
    /// </summary>
    private static string Units(ProjectSession s)
        => string.Join(" ", s.Index.Documents.Select(d => $"{d.FirstPage}-{d.LastPage}f{d.FamilyIndex}{(d.IsAttachment ? "a" : "")}"));

    [Fact]
    public void SavedProjectLoadsBackEqualFromBothWriters()
    {
        var session = TenPages();
        // A second source with no custodian, which loads back with an empty one.
        session.AddSource("/in/b.pdf", 2, 20, new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc), null, breakAtFirstPage: true);
        session.SetBreak(3, BreakType.Document);
        session.SetBreak(5, BreakType.Attachment);
        session.SetExcluded([7], true);
        session.SetFlagged([4], true);
        session.Rotate([6], -1);
        session.SetTitle(3, "Letter");
        session.SetNote(4, "check this");
        session.MarkReviewed(2);

        var viaModel = Path.Combine(_dir, "model.unitize");
        var viaState = Path.Combine(_dir, "state.unitize");
        // Saves once from the model and once from a ProjectState captured from the session; both
        // files must load back to the same pages, sources, write time and primary schema.
        ProjectSerializer.Save(session.Project, viaModel);
        ProjectSerializer.Save(ProjectState.Capture(session), viaState);

        foreach (var path in new[] { viaModel, viaState })
        {
            var loaded = ProjectSerializer.Load(path);
            Assert.Equal(Pages(session.Project), Pages(loaded));
            // The custodian comes back trimmed.
            Assert.Equal(["a.pdf:10:Smith", "b.pdf:2:"], loaded.Sources.Select(s => $"{s.FileName}:{s.PageCount}:{s.Custodian}"));
            Assert.Equal(session.Project.Sources[0].LastWriteTimeUtc, loaded.Sources[0].LastWriteTimeUtc);
            Assert.Equal(session.PrimarySchema.Id, loaded.PrimarySchema.Id);
        }
    }

    [Fact]
    public void PageHoldingOnlyDefaultsIsWrittenWithoutKeys()
    {
        // A single page with every field left at its default.
        var project = new UnitizationProject { Sources = [new SourceFile { Id = 0, Path = "c.pdf", PageCount = 1 }], Pages = [new PageRecord()] };
        var viaModel = Path.Combine(_dir, "model.unitize");
        var viaState = Path.Combine(_dir, "state.unitize");
        ProjectSerializer.Save(project, viaModel);
        ProjectSerializer.Save(ProjectState.Capture(project), viaState);

        foreach (var path in new[] { viaModel, viaState })
        {
            // With whitespace removed, both writers give the page as an empty object, and it still
            // loads as one page.
            Assert.Contains("\"Pages\":[{}]", Regex.Replace(File.ReadAllText(path), @"\s", ""));
            Assert.Single(ProjectSerializer.Load(path).Pages);
        }
    }

    /// <summary>
    /// Formats 3 and 9 are newer than this build reads, so the newer-version message is given
    /// whatever the mode; format 2 with a numeric mode of 7 gets the unknown-kind message.
    /// </summary>
    [Theory]
    [InlineData("""{"FormatVersion":3,"Mode":"Production"}""", "newer version of SelsaRel (file format 3")]
    [InlineData("""{"FormatVersion":9,"Mode":"SomethingNew"}""", "newer version of SelsaRel (file format 9")]
    [InlineData("""{"FormatVersion":2,"Mode":7}""", "kind of project this version doesn't know (7)")]
    public void UnknownModeOrNewerFormatIsRefused(string json, string message)
    {
        var path = Path.Combine(_dir, "odd.unitize");
        File.WriteAllText(path, json);
        var refused = Assert.Throws<ProjectFormatException>(() => ProjectSerializer.Load(path));
        Assert.Contains(message, refused.Message);
    }

    [Fact]
    public void NewProjectSetupCreatesProjectOrSaysWhatToFix()
    {
        var folder = Path.Combine(_dir, "out");
        // The start number ' 100 ' is accepted with its spaces, and padding 5 gives the first id
        // ABC00100.
        var setup = NewProjectSetup.TryCreate("ABC", " 100 ", "5", folder, out var problem);
        Assert.NotNull(setup);
        var project = setup.CreateProject();
        Assert.Equal(("ABC", 100L, 5, folder), (project.PrimarySchema.Prefix, project.PrimarySchema.StartNumber, project.PrimarySchema.Padding, project.Export.OutputFolder));
        Assert.Equal("ABC00100", setup.FirstId);

        // An empty start number gives null and a message saying what to type.
        Assert.Null(NewProjectSetup.TryCreate("ABC", "", "5", folder, out problem));
        Assert.Equal("Type a start number, such as 1.", problem);
    }

    [Fact]
    public void BreaksMakeDocumentsAndFamiliesWithBatesIds()
    {
        var session = TenPages();
        session.SetBreak(3, BreakType.Document);
        session.SetBreak(5, BreakType.Attachment);
        session.SetBreak(8, BreakType.Document);
        // Breaks at 3 (document), 5 (attachment) and 8 (document) give four documents; the
        // attachment at 5-7 joins 3-4 in family 1, so the families hold 1, 2 and 1 documents.
        Assert.Equal("0-2f0 3-4f1 5-7f1a 8-9f2", Units(session));
        Assert.Equal([1, 2, 1], session.Index.Families.Select(f => f.DocumentCount));

        var schema = session.PrimarySchema;
        schema.Prefix = "X";
        schema.StartNumber = 100;
        schema.Padding = 4;
        // Ids count pages on from StartNumber: page 5 is 100 + 5 = 105, padded to X0105; a
        // family's attachment range runs from the parent's first page to the attachment's last,
        // 103 to 107.
        var numbering = session.GetNumbering();
        Assert.Equal("X0105", numbering.GetPageId(5));
        Assert.Equal(("X0103", "X0104"), (numbering.GetBegDoc(1), numbering.GetEndDoc(1)));
        Assert.Equal(("X0103", "X0107"), (numbering.GetBegAttach(2), numbering.GetEndAttach(2)));
        // The attachment's parent is document 1, which begins at X0103.
        Assert.Equal("X0103", numbering.GetParentDocId(2));

        // At SourceName level the id is built from the prefix and the source name: 'Box 1: ' comes
        // out as 'Box 1_ ', followed by a and the document number 001.
        schema.Level = NumberingLevel.SourceName;
        schema.Prefix = "Box 1: ";
        numbering = session.GetNumbering();
        Assert.Equal("Box 1_ a.001", numbering.GetDocId(0));
    }

    [Fact]
    public void ExcludingABreakPageCarriesTheBreakToTheNextIncludedPage()
    {
        var session = TenPages();
        // Excluding break page 4 together with page 5 moves the document break to page 6, the next
        // included page.
        session.SetBreak(4, BreakType.Document);
        session.SetExcluded([4, 5], true);
        Assert.Equal("0-3f0 6-9f1", Units(session));
        Assert.Equal((BreakType.None, BreakType.Document), (session.Index.EffectiveBreak(4), session.Index.EffectiveBreak(6)));
        // Excluded pages belong to no document and have no production ordinal (-1); page 6 becomes
        // the fifth produced page, ordinal 4, so document 1 begins at ABC0000005.
        Assert.Equal((-1, -1, 4), (session.Index.DocumentOfPage(4), session.Index.ProductionOrdinal(5), session.Index.ProductionOrdinal(6)));
        Assert.Equal("ABC0000005", session.GetNumbering().GetBegDoc(1));

        // The first included page always starts a document, even after an excluded first page.
        session.SetExcluded([0], true);
        Assert.Equal(BreakType.Document, session.Index.EffectiveBreak(1));
    }

    [Fact]
    public void UndoAndRedoRestoreTheIndex()
    {
        var session = TenPages();
        var start = Units(session);
        // Three edits follow, a break, a rotation and an exclusion, and each is one undo step.
        session.SetBreak(3, BreakType.Document);
        var broken = Units(session);
        session.Rotate([2], 1);
        session.SetExcluded([3], true);
        var excluded = Units(session);
        Assert.NotEqual(broken, excluded);

        // Undo steps back one edit at a time, last first; the rotation doesn't change the
        // documents, so its undo is checked on the page's quarter turns.
        Assert.True(session.Undo());
        Assert.Equal(broken, Units(session));
        Assert.True(session.Undo());
        Assert.Equal(0, session.Pages[2].QuarterTurns);
        Assert.True(session.Undo());
        Assert.Equal(start, Units(session));
        // With nothing left to undo, Undo returns false.
        Assert.False(session.Undo());

        // Three redos replay all three edits, bringing back the exclusion and the rotation.
        Assert.True(session.Redo() && session.Redo() && session.Redo());
        Assert.Equal((excluded, 1), (Units(session), session.Pages[2].QuarterTurns));
    }
}
