/*
 * Shows the import options for a view model and closes with a true result only while at least one
 * file remains. Focus starts in the custodian box when it is shown, otherwise in the file list.
 */
using System.Windows;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The files are not one document until somebody says they are. This box asks whether to break at each
/// file, in what order the files come, and for a custodian.
/// </summary>
public partial class ImportOptionsWindow : Window
{
    public ImportOptionsWindow(ImportOptionsViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        DialogHost.FocusOnLoad(this, viewModel.ShowsCustodian ? CustodianInput : FileList);
    }

    public ImportOptionsViewModel ViewModel { get; }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        if (ViewModel.CanImport)
            DialogResult = true;
    }
}
