/*
 * Shows release notes rendered into the notes panel, with an optional line naming the version the
 * app was updated to, and a button to open the online notes.
 */
using System.Windows;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>Read-only window rendering a release notes document.</summary>
public partial class ReleaseNotesWindow : Window
{
    /// <summary>Renders the document; with an updatedTo version, a line above it says what the app was updated to.</summary>
    public ReleaseNotesWindow(string markdown, string? updatedTo = null)
    {
        InitializeComponent();
        // Without updatedTo, the line keeps the visibility set in the markup.
        if (updatedTo is not null)
        {
            UpdatedText.Text = $"SelsaRel was updated to {updatedTo}. This is what changed.";
            UpdatedText.Visibility = Visibility.Visible;
        }

        // The window itself is passed as the resources element for the renderer's style lookups.
        ReleaseNotesRenderer.Fill(NotesPanel, markdown, this, emptyText: "This build has no release notes. Online release notes has the latest.");
        DialogHost.FocusOnLoad(this, NotesScroller);
    }

    private void OnOpenOnline(object sender, RoutedEventArgs e)
    {
        // When the browser can't be opened, the address is shown in an alert so it can still be
        // reached.
        if (!SupportLinks.Open(SupportLinks.ReleaseNotesOnline))
        {
            DialogHost.Alert(this, "Online release notes", $"The browser couldn't be opened. The release notes are at:\n\n{SupportLinks.ReleaseNotesOnline.AbsoluteUri}", MessageKind.Warning);
        }
    }
}
