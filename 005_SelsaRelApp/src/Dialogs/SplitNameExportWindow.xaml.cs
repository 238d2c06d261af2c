/*
 * Hosts the export dialog over a SplitNameExportViewModel bound as its DataContext, so the XAML
 * edits the view model directly. OK copies the view model's settings into Settings and closes with
 * a true result only when CanAccept holds. Browse fills OutputFolder from a folder picker, one
 * picker at a time.
 */
using System.Windows;
using System.Windows.Controls;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Dialogs;

public partial class SplitNameExportWindow : Window
{
    public SplitNameExportWindow(SplitNameExportViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        DialogHost.FocusOnLoad(this, OutputFolderInput);
        DialogHost.AnnounceWhenShown(viewModel, nameof(SplitNameExportViewModel.FolderProblem), FolderProblemText);
        DialogHost.AnnounceWhenShown(viewModel, nameof(SplitNameExportViewModel.OutputsProblem), OutputsProblemText);
        DialogHost.AnnounceWhenShown(viewModel, nameof(SplitNameExportViewModel.CombinedProblem), CombinedProblemText);

        DialogHost.AnnounceWhenShown(viewModel, nameof(SplitNameExportViewModel.PortfolioProblem), PortfolioProblemText);
    }

    public SplitNameExportViewModel ViewModel { get; }

    public ExportSettings? Settings { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Keeps invalid input from being accepted: the dialog stays open and Settings stays null.
        if (!ViewModel.CanAccept)
            return;
        Settings = ViewModel.ToSettings();
        DialogResult = true;
    }

    /// <summary>
    /// True while the picker is awaited, so a second click in that time returns at once instead of
    /// opening another picker.
    /// </summary>
    private bool _browsing;

    private async void OnBrowse(object sender, RoutedEventArgs e)
    {
        if (_browsing)
            return;
        _browsing = true;
        try
        {
            var picked = await FolderBrowse.PickAsync(this, ViewModel.OutputFolder, "Choose the output folder for the named documents");
            // A null pick leaves the typed folder unchanged.
            if (picked is not null)
                ViewModel.OutputFolder = picked;
        }
        finally
        {
            _browsing = false;
        }

        // Focus returns to the folder box only if the dialog was not closed while the picker was
        // open.
        if (IsVisible)
            OutputFolderInput.Focus();
    }
}
