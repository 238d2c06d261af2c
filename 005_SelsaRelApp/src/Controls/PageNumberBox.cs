/*
 * The viewer header's page box: Enter hands the typed text to Commit. A refusal stays by the box
 * as its tooltip until the next Enter, and the text is selected so the next number replaces it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelsaRel.App.Controls;

/// <summary>A one-line box for a page number to go to.</summary>
public sealed class PageNumberBox : TextBox
{
    public PageNumberBox()
    {
        AcceptsReturn = false;
        MinWidth = 48;
    }

    /// <summary>Goes to the typed page; returns why it could not, or null when it went there.</summary>
    public Func<string, string?>? Commit { get; set; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Commit is { } commit)
        {
            ToolTip = commit(Text);
            SelectAll();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
