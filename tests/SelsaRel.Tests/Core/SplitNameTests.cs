/*
 * Covers SplitName projects, where output documents carry names. SplitPlanner turns chosen
 * bookmarks into document breaks, and the session derives distinct document names.
 * SplitNameOutputNames builds the names of combined and portfolio outputs from the project name.
 * Each test starts from one six-page source whose first page has no break.
 */
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;

namespace SelsaRel.Tests.Core;

public sealed class SplitNameTests
{
    private static ProjectSession SplitNameSession(string name = "Untitled")
    {
        var session = new ProjectSession(new UnitizationProject { Name = name, Mode = ProjectMode.SplitName });
        session.Project.Export.SplitName = new SplitNameSettings();
        // breakAtFirstPage is false, so the only breaks are the ones each test adds.
        session.AddSource("/in/Contract.pdf", 6, 600, DateTime.UnixEpoch, null, breakAtFirstPage: false);
        return session;
    }

    [Fact]
    public void BookmarkOutlinePlansBreaksAndNames()
    {
        var session = SplitNameSession();
        ImportBookmark[] outline =
        [
            new(1, 0, "Master agreement", 0, 0),
            new(1, 1, "Exhibit: A/B", 1, 3),
            new(1, 2, "Same page", 0, 3),
            new(1, 3, "Not chosen", 0, 5),
        ];
        // Only bookmarks with an index below 3 are chosen, so the one on page 5 is left out.
        BookmarkChoice[] choices = [.. outline.Select(b => new BookmarkChoice(1, b.Index, b.Index < 3, b.Title))];

        var plan = SplitPlanner.Plan(session.Project, [1], outline, choices);
        session.ApplyStates(plan, "Split at bookmarks");

        // The two chosen bookmarks on page 3 give a single break there, named after the Exhibit
        // bookmark, with ':' and '/' turned into '_'.
        Assert.Equal([0, 3], plan.Select(p => p.Page));
        Assert.All(plan, p => Assert.Equal(BreakType.Document, p.NewState.Break));
        Assert.Equal(["Master agreement", "Exhibit_ A_B"], session.DocumentNames.Select(n => n.Name));
    }

    [Fact]
    public void DocumentsSplitFromOneSourceGetDistinctNames()
    {
        var session = SplitNameSession();
        session.SetBreak(0, BreakType.Document);
        session.SetBreak(2, BreakType.Document);
        session.SetBreak(4, BreakType.Document);

        // A source split into unnamed parts continues its name; that is no adjustment.
        Assert.Equal(["Contract", "Contract (2)", "Contract (3)"], session.DocumentNames.Select(n => n.Name));
        Assert.DoesNotContain(session.DocumentNames, n => n.WasAdjusted);

        // A typed name keeps its spelling; the unnamed documents step round it and are adjusted.
        session.SetTitle(4, "contract");
        // Names clash regardless of case: the typed "contract" on page 4 takes the bare name, so
        // the parts on pages 0 and 2 move to the numbered names and are marked adjusted.
        var names = session.DocumentNames;
        Assert.Equal(["Contract (2)", "Contract (3)", "contract"], names.Select(n => n.Name));
        Assert.Equal([false, false, true], names.Select(n => n.IsTyped));
        Assert.Equal([true, true, false], names.Select(n => n.WasAdjusted));
    }

    [Fact]
    public void AutomaticOutputNamesFollowTheProjectName()
    {
        var project = SplitNameSession("Smith v Jones").Project;
        var basis = SplitNameOutputBasis.Of(project);

        Assert.Equal("Smith v Jones - Combined", SplitNameOutputNames.Expand("", SplitNameOutput.Combined, basis));
        // Even when the typed text is "Portfolio" for a portfolio output, the result is prefixed
        // with the project name.
        Assert.Equal("Smith v Jones - Portfolio", SplitNameOutputNames.Expand("Portfolio", SplitNameOutput.Portfolio, basis));
        // Spaces around a typed name are trimmed.
        Assert.Equal("Bundle", SplitNameOutputNames.Expand(" Bundle ", SplitNameOutput.Combined, basis));
        // A colon in the name is reported through the out problem.
        SplitNameOutputNames.Resolve("a:b", SplitNameOutput.Combined, basis, out var problem);
        Assert.NotNull(problem);
    }
}
