using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;

namespace SelsaRel.Tests.Core;

public sealed class WorkspaceControllerTests
{
    [Fact]
    public void CommandsMoveBetweenUnitsAndEditTheCurrentPage()
    {
        var session = new ProjectSession();
        session.AddSource("/in/a.pdf", 4, 1, DateTime.UtcNow, null, breakAtFirstPage: true);
        session.AddSource("/in/b.pdf", 3, 1, DateTime.UtcNow, null, breakAtFirstPage: true);
        var controller = new WorkspaceController(session) { BigStep = 3 };
        var moves = new List<int>();
        controller.CurrentPageChanged += (_, _) => moves.Add(controller.CurrentPage);
        int Run(CommandId command)
        {
            Assert.True(controller.Execute(command));
            return controller.CurrentPage;
        }

        Assert.Equal(1, Run(CommandId.NextPage));
        Run(CommandId.MarkAttachment);
        Assert.Equal(BreakType.Attachment, session.Pages[1].Break);
        Assert.Equal((4, 2), (Run(CommandId.NextDocument), controller.CurrentDocument));
        Assert.Equal(0, Run(CommandId.PreviousFamily));     // from a family's start, to the one before
        Assert.Equal(4, Run(CommandId.NextFamily));
        Assert.Equal(1, Run(CommandId.PreviousDocument));   // the attachment starts the document before
        Assert.Equal(-1, controller.TravelDirection);
        Assert.Equal(4, Run(CommandId.PageForwardBig));
        Run(CommandId.ToggleFlag);
        controller.GoTo(0);
        Assert.Equal(4, Run(CommandId.NextFlagged));
        Assert.Equal(6, Run(CommandId.LastPage));
        Assert.Equal(6, Run(CommandId.NextPage));           // no page beyond the last: no move
        Assert.Equal([1, 4, 0, 4, 1, 4, 0, 4, 6], moves);

        // Review: a reset keeps the page on screen, and Resume finds the next page no one saw.
        foreach (var page in new[] { 0, 1, 6 })
            session.MarkReviewed(page);
        Run(CommandId.ResetReviewProgress);
        Assert.Equal([6], Enumerable.Range(0, 7).Where(p => session.Pages[p].Reviewed));
        Assert.Equal(0, Run(CommandId.NextUnreviewedPage)); // wraps past the end
        Run(CommandId.Undo);
        Assert.True(session.Pages[1].Reviewed);
        Run(CommandId.Undo);
        Assert.False(session.Pages[4].Flagged);

        Assert.False(controller.Execute(CommandId.ZoomIn));  // the shell's, not the workspace's
        controller.GoTo(6);
        session.RemoveSource(2);
        Assert.Equal(3, controller.CurrentPage);             // held to the pages that are left
    }
}
