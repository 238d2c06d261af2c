/*
 * Connects the New project window to its view model: it sets the initial focus, announces the
 * problem lines as they appear, and turns the two footer buttons into a NewProjectChoice. The
 * dialog closes with a result only when the view model has a setup. Cancelling leaves Choice null.
 * A mode change queues a focus correction through the dispatcher. Browse is guarded against
 * re-entry and writes the picked folder through the view model, so validation runs again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelsaRel.Core.Model;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// New project: the mode, the package prefix and zero-padded start number (with the first ID previewed live), and
/// the output folder. Two footer choices: Create opens the new project immediately, while "Project settings…" also
/// opens the mode's settings dialog — Production settings in Production mode, Export settings in Split by Name
/// mode.
/// </summary>
public partial class NewProjectWindow : Window
{
    // Re-entrance guard on the folder picker: a second click while the picker is open does nothing.
    private bool _browsing;

    public NewProjectWindow(NewProjectViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        // In Production mode the prefix gets the initial focus; in SplitName mode the output folder does.
        DialogHost.FocusOnLoad(this, viewModel.IsSplitName ? OutputFolderInput : PrefixInput);
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Announce problem lines as they appear in place.
        DialogHost.AnnounceWhenShown(viewModel, nameof(NewProjectViewModel.NumberingProblem), NumberingProblemText);
        DialogHost.AnnounceWhenShown(viewModel, nameof(NewProjectViewModel.FolderProblem), FolderProblemText);
    }

    public NewProjectViewModel ViewModel { get; }

    /// <summary>Set when the user confirms; null if the dialog was cancelled.</summary>
    public NewProjectChoice? Choice { get; private set; }

    /// <summary>
    /// After a mode switch, once the dispatcher has let the layout settle: if the focus is not on a visible control
    /// inside the window (or sits on the output folder), it moves to the mode's first input.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NewProjectViewModel.Mode))
        {
            return;
        }

        // Deferred at Input priority so the check runs after the current mode-change handling has
        // finished rather than inside it.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Focus is left alone when it sits on a visible element inside this window, unless
            // that element is the output folder. Focus that is missing, hidden, outside the
            // window, or on the folder box moves to the mode's first input.
            if (IsVisible && !((Keyboard.FocusedElement as UIElement) is { IsVisible: true } focused && IsAncestorOf(focused) && focused != OutputFolderInput))
            {
                var target = ViewModel.IsSplitName ? OutputFolderInput : PrefixInput;
                target.Focus();
                // Selecting the whole text lets typing replace the current value at once.
                target.SelectAll();
            }
        });
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        Accept(openProductionSettings: false);
    }

    /// <summary>Create, then open the mode's settings dialog over it (production → Production settings; split by name → Export settings).</summary>
    private void OnMoreSettings(object sender, RoutedEventArgs e)
    {
        Accept(openProductionSettings: true);
    }

    private void Accept(bool openProductionSettings)
    {
        // Does nothing while the inputs are invalid, so no choice is recorded and the window stays
        // open.
        if (ViewModel.Setup is { } setup)
        {
            Choice = new NewProjectChoice(setup, openProductionSettings);
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }

    private async void OnBrowse(object sender, RoutedEventArgs e)
    {
        if (_browsing)
        {
            return;
        }

        _browsing = true;
        try
        {
            // Only a non-null result replaces the folder. Assigning through the property runs
            // Refresh in the view model.
            if (await FolderBrowse.PickAsync(this, ViewModel.OutputFolder, "Choose the output folder for the new project") is { } chosen)
            {
                ViewModel.OutputFolder = chosen;
            }
        }
        finally
        {
            // Reset in finally so a failing picker does not leave Browse disabled for good.
            _browsing = false;
        }

        // The window may have closed while the picker was awaited, so focus is returned only if
        // the window is still visible.
        if (IsVisible)
        {
            OutputFolderInput.Focus();
        }
    }
}
