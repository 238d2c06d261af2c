/*
 * Turns simple markdown into WPF elements. ReleaseNotes.Parse yields blocks, and each block
 * becomes a wrapping TextBlock of styled runs. Headings, bullets and paragraphs differ only in
 * style, margins and layout. Styles come from the resources element the caller passes, so that
 * element must resolve every key used here. Fill only appends to the panel and never clears it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Block content rendered from a parsed document (<see cref="ReleaseNotes"/>): headings,
/// bullets per indent level, paragraphs with their inline spans. Bullet markers are muted.
/// </summary>
public static class ReleaseNotesRenderer
{
    /// <summary>
    /// Fills the panel with the document: a fallback text when there is nothing to show, then the blocks.
    /// Headings of level 1 and 2 take the title style, deeper ones the heading style.
    /// </summary>
    public static void Fill(Panel panel, string? markdown, FrameworkElement resources, string emptyText)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(resources);
        // Null or blank markdown skips the parser; an empty block list from either path shows only
        // the fallback text.
        var blocks = string.IsNullOrWhiteSpace(markdown) ? Array.Empty<NoteBlock>() : ReleaseNotes.Parse(markdown);
        if (blocks.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = emptyText, Style = (Style)resources.FindResource("HintText"), TextWrapping = TextWrapping.Wrap });
        }
        for (var i = 0; i < blocks.Count; i++)
        {
            // first is true only for index 0, which drops that block's top margin.
            panel.Children.Add(Render(blocks[i], first: i == 0, resources));
        }
    }

    private static FrameworkElement Render(NoteBlock block, bool first, FrameworkElement resources)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Inline runs are added before the switch, so every block kind carries the same spans.
        foreach (var inline in block.Inlines) text.Inlines.Add(Render(inline));
        switch (block.Kind)
        {
            case NoteBlockKind.Heading:
                // The tokenized page/section heading styles.
                text.Style = (Style)resources.FindResource(block.Level <= 2 ? "UR.Text.Title" : "UR.Text.Heading");
                // Top margin is 0 for the first block, 24 for levels 1–2 and 16 for deeper levels;
                // a level-3 heading after a paragraph gets 16 above and 8 below. Level 6 and any
                // level outside 1–5 map to Level6 below.
                text.Margin = new Thickness(0, first ? 0 : block.Level <= 2 ? 24 : 16, 0, 8);
                // A heading the screen reader can jump between.
                AutomationProperties.SetHeadingLevel(text, block.Level switch
                {
                    1 => AutomationHeadingLevel.Level1,
                    2 => AutomationHeadingLevel.Level2,
                    3 => AutomationHeadingLevel.Level3,
                    4 => AutomationHeadingLevel.Level4,
                    5 => AutomationHeadingLevel.Level5,
                    _ => AutomationHeadingLevel.Level6,
                });
                return text;
            case NoteBlockKind.Bullet:
                text.Style = (Style)resources.FindResource("UR.Text.Body");
                // The marker is docked left and the text fills the rest, so wrapped lines stay
                // right of the marker instead of running under it.
                return new DockPanel
                {
                    Margin = new Thickness(block.Level * 24, 0, 0, 4), // Indent per nesting level.
                    Children =
                    {
                        new TextBlock
                        {
                            // MinWidth 16 keeps the text of bullets at one level aligned when
                            // their markers differ in width.
                            Text = block.Marker,
                            Style = (Style)resources.FindResource("UR.Text.Muted"),
                            Margin = new Thickness(0, 0, 8, 0),
                            MinWidth = 16,
                        }.Also(marker => DockPanel.SetDock(marker, Dock.Left)),
                        text,
                    },
                };
            // Every other block kind renders as a body paragraph with 8 below.
            default:
                text.Style = (Style)resources.FindResource("UR.Text.Body");
                text.Margin = new Thickness(0, 0, 0, 8);
                return text;
        }
    }

    private static Run Render(NoteInline part)
    {
        var run = new Run(part.Text);
        // Flags combine: a span that is both bold and italic gets both.
        if (part.Bold) run.FontWeight = FontWeights.SemiBold;
        if (part.Italic) run.FontStyle = FontStyles.Italic;
        // SetResourceReference keeps following the brush resource if it is later replaced, unlike
        // a one-time lookup.
        if (part.Code)
        {
            // Code spans get a tinted background.
            run.SetResourceReference(TextElement.BackgroundProperty, "UR.Surface100Brush");
        }

        return run;
    }

    /// <summary>
    /// Lets the marker be configured inside the collection initializer and still be returned as the
    /// element.
    /// </summary>
    private static TElement Also<TElement>(this TElement element, Action<TElement> configure) where TElement : FrameworkElement
    {
        configure(element);
        return element;
    }
}
