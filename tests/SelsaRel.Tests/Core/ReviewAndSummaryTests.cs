/*
 * Checks two read-only views over a ProjectSession. ReviewProgress counts reviewed pages, splits
 * the pages into blocks and searches for unreviewed pages. ProjectSummary builds a text report of
 * page, document and numbering totals and of each source. Both tests build a session with
 * AddSource, change pages through the session's own setters, then read the derived view.
 */
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;

namespace SelsaRel.Tests.Core;

public sealed class ReviewAndSummaryTests
{
    [Fact]
    public void ReviewProgressCountsReviewedPagesAndFindsTheNextUnreviewed()
    {
        var session = new ProjectSession();
        session.AddSource("/in/a.pdf", 25, 1, DateTime.UtcNow, null, breakAtFirstPage: true);
        foreach (var page in new[] { 0, 1, 4, 24 })
            session.MarkReviewed(page);

        var progress = new ReviewProgress();
        progress.Recount(session.Pages);
        // Four of 25 pages reviewed gives 21 remaining and 16 percent (4 / 25), and the 25 pages
        // are grouped into 10 blocks.
        Assert.Equal((4, 21, 16, 10), (progress.ReviewedCount, progress.Remaining, progress.Percent, progress.BlockCount));
        Assert.Equal(new ReviewBlock(2, 5, 1), progress.Block(1));
        // NoteReviewed updates the counts without a Recount and without touching the session, so
        // page 2 stays unreviewed in session.Pages. The second block's reviewed count rising to 2
        // shows that page 2 falls in the same block as page 4.
        progress.NoteReviewed(2);
        Assert.Equal((5, 2), (progress.ReviewedCount, progress.Block(1).Reviewed));

        Assert.Equal(2, ReviewProgress.NextUnreviewed(session.Pages, 1));
        // From the last page the search wraps to the start, skips reviewed pages 0 and 1 and lands
        // on 2.
        Assert.Equal(2, ReviewProgress.NextUnreviewed(session.Pages, 24));
        // Pages 0 and 1 are both reviewed, so the two-page range from page 0 has no unreviewed
        // page and the result is -1.
        Assert.Equal(-1, ReviewProgress.FirstUnreviewed(session.Pages, 0, 2));
    }

    [Fact]
    public void SummaryTextReportsSourcesPagesDocumentsAndNumbering()
    {
        var session = new ProjectSession();
        session.AddSource("/in/a.pdf", 6, 1, DateTime.UtcNow, "Smith", breakAtFirstPage: true);
        session.AddSource("/in/b.pdf", 3, 1, DateTime.UtcNow, null, breakAtFirstPage: true);
        session.SetBreak(2, BreakType.Attachment);
        session.SetExcluded([8], true);
        session.SetFlagged([1], true);
        session.Project.Export.OutputFolder = "/out";

        // The second delegate reports 2 available pages for source id 2, which produces the
        // short-source line for b.pdf checked below; any other id gets null.
        var text = ProjectSummary.Build(session, id => false, id => id == 2 ? 2 : null).ToText();

        Assert.Contains("Project: Untitled project\n", text);
        // The two sources hold nine pages, and excluding page 8 leaves 8 produced. The attachment
        // break at page 2 adds a third document inside a.pdf's family, and b.pdf starts the second
        // family.
        Assert.Contains("Pages: 9 (8 produced, 1 excluded)\nDocuments: 3\nFamilies: 2\nAttachments: 1\nFlagged pages: 1\n", text);
        Assert.Contains("  Bates (primary, page Bates): ABC0000001 – ABC0000008\n", text);
        Assert.Contains("Output folder: /out\nVolume: VOL001\n", text);
        Assert.Contains("Sources: 2 PDFs · 9 pages\n  1. a.pdf · 6 pages · custodian Smith · /in/a.pdf\n", text);
        Assert.Contains("  2. b.pdf · 3 pages · Has only 2 of its 3 pages: the rest can't be shown or produced · /in/b.pdf\n", text);
    }
}
