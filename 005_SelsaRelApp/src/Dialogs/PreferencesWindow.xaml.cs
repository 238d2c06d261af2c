/*
 * Hosts the preferences dialog, binding the window to a PreferencesViewModel that holds the output
 * folder and its problem text. Browse awaits a folder picker that starts from the current setting,
 * writes any picked path back into the view model and then refocuses the path field. OK closes the
 * dialog with a true result only when the view model reports CanSave.
 */
using System.Windows;
using Microsoft.Win32;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The default-output-folder setting (Preferences → Output folder). The default-folder logic
/// stays in Core, reached through PreferencesViewModel.
/// </summary>
public partial class PreferencesWindow : Window
{
    public PreferencesWindow(PreferencesViewModel viewModel)
    {
        InitializeComponent();
        // Kept as well as DataContext so the handlers can read CanSave and OutputFolder without
        // casting.
        ViewModel = viewModel;
        DataContext = viewModel;

        // Start on the folder path (the one thing to edit) and let a screen reader hear a
        // folder warning the moment it appears:
        DialogHost.FocusOnLoad(this, OutputFolderInput);
        DialogHost.AnnounceWhenShown(viewModel, nameof(PreferencesViewModel.FolderProblem), FolderProblemText);
    }

    public PreferencesViewModel ViewModel { get; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // When CanSave is false the click does nothing and the dialog stays open.
        if (ViewModel.CanSave)
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns true to its
            // caller.
            DialogResult = true;
        }
    }

    // Re-entrance guard: WPF still processes queued input during the await, so a double-clicked
    // Browse would otherwise open two pickers.
    private bool _browsing;

    private async void OnBrowse(object sender, RoutedEventArgs e)
    {
        if (_browsing)
        {
            return;
        }

        _browsing = true;
        try
        {
            // Start where the field points.
            string? pick = await FolderBrowse.PickAsync(
                this,
                DefaultOutputFolder.ForDisplay(ViewModel.OutputFolder),
                "Choose the default output folder for new projects");
            // A null pick leaves the current setting unchanged.
            if (pick is not null)
            {
                ViewModel.OutputFolder = pick;
            }
        }
        finally
        {
            // Cleared in finally so that Browse works again even if the picker throws.
            _browsing = false;
        }

        // Return focus to the path field while the window is still shown:
        if (IsVisible)
        {
            OutputFolderInput.Focus();
        }
    }
}

/// <summary>
/// A label and its value, shown as one read-only row in the preferences dialog.
/// </summary>
public sealed record PreviewRow(string Label, string Value);

/// <summary>A stamp source key and its position.</summary>
public sealed record StampSlot(string Source, string Position);
