/*
 * Shows a project summary bound to its view model, and copies either the whole summary or the
 * selected source's path to the clipboard. Every copy outcome goes to one status line that screen
 * readers announce, so each result replaces the one before it. The settings button passes this
 * window and a chosen tab to a callback supplied by the caller. The view model is refreshed and
 * the status line cleared only when that callback reports a save.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// SelsaRel's summary of a project: what it is doing, where it is reading and writing, the rules it is working
/// under, and where anything it handled lives. The view model holds the records; this view only shows them.
/// </summary>
public partial class ProjectInfoWindow : Window
{
    private readonly Func<Window, ProductionSettingsTab, bool> _editProductionSettings;

    /// <summary>Opens the summary; the details button runs the settings dialog of the right tab and says whether it saved.</summary>
    public ProjectInfoWindow(ProjectInfoViewModel viewModel, Func<Window, ProductionSettingsTab, bool> editProductionSettings)
    {
        InitializeComponent();
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _editProductionSettings = editProductionSettings ?? throw new ArgumentNullException(nameof(editProductionSettings));
        DataContext = viewModel;
        DialogHost.FocusOnLoad(this, CloseButton);
    }

    /// <summary>The view model the window binds to; it is refreshed after the settings are saved.</summary>
    public ProjectInfoViewModel ViewModel { get; }

    private void OnProductionSettings(object sender, RoutedEventArgs e)
    {
        // The tab the button leads to, opened through the shell.
        var tab = ViewModel.NeedsOutputSettings || ViewModel.IsSplitName
            ? ProductionSettingsTab.Output
            : ProductionSettingsTab.Numbering;
        // When the callback reports no save, nothing is refreshed and any earlier copy message
        // stays.
        if (!_editProductionSettings(this, tab)) return;
        // After a save the summary would show what it saw before, so refresh it.
        ViewModel.Refresh();
        // Empty text collapses the status line, so a message about the summary as it was before
        // the save doesn't linger; copied: true only picks the success style.
        SetCopied(string.Empty, copied: true);
    }

    private void OnCopy(object sender, RoutedEventArgs e) => Copy(
        // One block shape for every reader: the summary's own lines end like the report's ("\n"), and the clipboard
        // should read the same no matter where it came from.
        ViewModel.CopyText.ReplaceLineEndings("\r\n"), done: "Copied the summary, file paths included: check it before you send it.");

    private void OnCanCopySourcePath(object sender, CanExecuteRoutedEventArgs e)
    {
        // The copy-path command is enabled only while a source row is selected; marking the query
        // handled stops it from routing further up the tree.
        e.CanExecute = SourcesList.SelectedItem is ProjectInfoSourceRow;
        e.Handled = true;
    }

    private void OnCopySourcePath(object sender, ExecutedRoutedEventArgs e)
    {
        // Checked again at run time: with no row selected, nothing is copied and the event stays
        // unhandled.
        if (SourcesList.SelectedItem is not ProjectInfoSourceRow row) return;
        Copy(row.Path, $"Copied the path of {row.Name}.");
        e.Handled = true;
    }

    private void Copy(string text, string done)
    {
        bool copied;
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard;
            // that case becomes the busy message instead of an unhandled error.
            Clipboard.SetText(text);
            copied = true;
        }
        catch (ExternalException)
        {
            copied = false;
        }

        SetCopied(copied ? done : "The clipboard is busy. Try again in a moment.", copied);
    }

    private void SetCopied(string text, bool copied)
    {
        CopiedText.Style = (Style)FindResource(copied ? "SuccessText" : "ErrorText");
        CopiedText.Text = text;
        // Empty text hides the line and announces nothing; non-empty text raises LiveRegionChanged
        // so screen readers read the new message.
        CopiedText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (text.Length > 0) UIElementAutomationPeer.CreatePeerForElement(CopiedText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
