/*
 * Hosts the Go to view model and closes with a true result only when the typed text has resolved
 * to a page. ViewModel stays exposed so the target can still be read after the window closes.
 */
using System.Windows;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Go to: the keyboard accelerator for reaching a place by what it is called rather than by how many pages
/// away it is -- a page number, a page id, or a document number.
/// </summary>
public partial class GoToWindow : Window
{
    public GoToWindow(GoToViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        DialogHost.FocusOnLoad(this, GoToInput);
    }

    public GoToViewModel ViewModel { get; }

    private void OnGo(object sender, RoutedEventArgs e)
    {
        // Go on unresolved text leaves the window open, with the hint still saying why.
        if (ViewModel.IsResolved)
            DialogResult = true;
    }
}
