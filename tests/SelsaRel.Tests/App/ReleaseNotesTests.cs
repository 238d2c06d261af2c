using SelsaRel.App.Services;

namespace SelsaRel.Tests.App;

/// <summary>The release notes the app embeds, read and parsed as the release notes window does.</summary>
public sealed class ReleaseNotesTests
{
    [Fact]
    public void EmbeddedNotesLoadAndParseIntoHeadingAndList()
    {
        var markdown = ReleaseNotes.Load(typeof(ReleaseNotes).Assembly);

        Assert.NotNull(markdown);
        var blocks = ReleaseNotes.Parse(markdown);
        // The file's leading comment is skipped, so the version heading comes first.
        Assert.Equal(NoteBlockKind.Heading, blocks[0].Kind);
        Assert.Equal(1, blocks[0].Level);
        Assert.StartsWith("SelsaRel ", blocks[0].PlainText);
        var bullets = blocks.Where(b => b.Kind == NoteBlockKind.Bullet).ToList();
        Assert.NotEmpty(bullets);
        Assert.All(bullets, b => Assert.Equal("•", b.Marker));
        Assert.Contains(bullets.SelectMany(b => b.Inlines), i => i.Code && i.Text == "keymap.json");
        // An assembly without the notes gives null rather than throwing.
        Assert.Null(ReleaseNotes.Load(typeof(FactAttribute).Assembly));
    }
}
