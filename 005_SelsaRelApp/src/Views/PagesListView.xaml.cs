/*
 * Keeps the pages DataGrid's selection and the view model's CurrentPage in step in both
 * directions, and wires the grid's column menu. A DataContext change moves the subscriptions to
 * the new MainViewModel and re-applies its settings and name mode. SelectionSyncRequested, or the
 * view becoming visible, pushes CurrentPage into the grid with _syncing set, so the resulting
 * SelectionChanged does not navigate back. A user's own selection calls NavigateTo, and row load
 * and unload notify IRealizable items.
 */
using System.Windows;
using System.Windows.Controls;
using SelsaRel.App.ViewModels;
using SelsaRel.Core.Layout;

namespace SelsaRel.App.Views;

/// <summary>The pages tab's grid. Its selection follows the current page, and a user's selection navigates to the
/// chosen page.</summary>
public partial
class PagesListView : UserControl
{
    /// <summary>
    /// Kept so its events can be unsubscribed when the DataContext changes.
    /// </summary>
    private MainViewModel? _viewModel;
    /// <summary>
    /// True only while SyncSelection sets SelectedIndex; OnSelectionChanged ignores changes made
    /// during that window.
    /// </summary>
    private bool           _syncing;

    /// <summary>The column menu bound to this grid.</summary>
    public
    GridColumnVisibility ColumnVisibility
    {
        get;
    }


    public
    PagesListView()
    {
        InitializeComponent();
        // Created after InitializeComponent, because Table only exists once the markup has loaded.
        ColumnVisibility = new GridColumnVisibility( Table, WorkspaceGrid.Pages );

        DataContextChanged                                              += OnDataContextChanged;
        // SyncSelection does nothing while hidden, so the grid catches up with the current page
        // when the view is shown again.
        IsVisibleChanged                                                += ( _, _ ) => { if ( IsVisible ) SyncSelection(); };
    }

    private
    void OnDataContextChanged
    ( object                        sender,
      DependencyPropertyChangedEventArgs e )
    {
        // The old model is unsubscribed first, so a replaced model no longer drives this view.
        if ( _viewModel != null )
        {
            _viewModel.SelectionSyncRequested -= OnSelectionSyncRequested;
            _viewModel.PropertyChanged        -= OnViewModelPropertyChanged;
        }

        // A DataContext that is not a MainViewModel leaves _viewModel null, and no events are
        // subscribed.
        _viewModel = e.NewValue as MainViewModel;

        if ( _viewModel != null )
        {
            _viewModel.SelectionSyncRequested += OnSelectionSyncRequested;
            _viewModel.PropertyChanged        += OnViewModelPropertyChanged;
        }

        // With no view model the settings reference is null, so nothing is stored and no column
        // counts as hidden.
        ColumnVisibility.Attach( _viewModel?.Settings );
        // `== true` turns a missing view model into the unsplit mode.
        ColumnVisibility.SetMode( _viewModel?.IsSplitName == true );
    }

    /// <summary>Follows the document's split of the page grid's names with the columns.</summary>
    private
    void OnViewModelPropertyChanged
    ( object?                          sender,
      System.ComponentModel.PropertyChangedEventArgs e )
    {
        // Only the name-split flag concerns the columns; other property changes are ignored.
        if ( e.PropertyName == nameof(MainViewModel.IsSplitName) )
        {
            ColumnVisibility.SetMode( _viewModel?.IsSplitName == true );
        }
    }

    private
    void OnSelectionSyncRequested
    ( object?    sender,
      EventArgs  e )
    => SyncSelection();

    /// <summary>Mirrors the current page into the grid while the tab shows, leaving it alone otherwise.</summary>
    private
    void SyncSelection()
    {
        if ( _viewModel is not { } viewModel || !IsVisible )
        {
            return;
        }

        int current = viewModel.CurrentPage;
        // Out-of-range pages clear the selection: CurrentPage 5 with 3 rows, or -1, gives
        // SelectedIndex -1 and no scrolling.
        bool valid  = current >= 0 && current < Table.Items.Count;

        _syncing = true;

        // The finally block resets the flag even if setting the selection throws, so later user
        // selections still navigate.
        try
        {
            Table.SelectedIndex = valid ? current : -1;
        }
        finally
        {
            _syncing = false;
        }

        if ( valid )
        {
            // Scrolls the selected page's row into view.
            Table.ScrollIntoView( Table.Items[ current ] );
        }
    }

    /// <summary>Gives the grid the keyboard focus on its selected row; returns whether the focus was set.</summary>
    public
    bool FocusCurrentRow()
    => GridFocus.FocusSelectedRow( Table );


    /// <summary>Tells a row's item that its row has been realized.</summary>
    private
    void OnLoadingRow
    ( object?                   sender,
      DataGridRowEventArgs e )
    => ( e.Row.Item as IRealizable )?.OnRealized();

    /// <summary>
    /// Pairs with OnLoadingRow, telling the item its row has gone.
    /// </summary>
    private
    void OnUnloadingRow
    ( object?                   sender,
      DataGridRowEventArgs e )
    => ( e.Row.Item as IRealizable )?.OnUnrealized();

    /// <summary>Commits only real user selections on this grid - the programmatic mirror and the
    /// panel-level selection changes that bubble from the children rows must not navigate.</summary>
    private
    void OnSelectionChanged
    ( object?                         sender,
      SelectionChangedEventArgs e )
    {
        // SelectionChanged bubbles, so a selector inside a row would also raise it here; only the
        // grid's own changes pass the OriginalSource check.
        if ( _syncing || _viewModel == null || e.OriginalSource != Table )
        {
            return;
        }

        // Navigates only when the chosen row's page differs from the current page.
        if ( Table.SelectedItem is PageRowViewModel row && row.PageIndex != _viewModel.CurrentPage )
        {
            _viewModel.NavigateTo( row.PageIndex );
        }
    }
}
