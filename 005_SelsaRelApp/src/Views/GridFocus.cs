/*
 * Static helpers that move the keyboard focus onto a data grid's selected row.
 * GridColumnVisibility uses them after hiding a column, and PagesListView uses them from
 * FocusCurrentRow.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelsaRel.App.Views;

/// <summary>Puts the keyboard focus on a data grid's selected row.</summary>
internal static class GridFocus
{
    /// <summary>Scrolls the selected row into view and focuses its cell in the first shown column, or the grid itself
    /// when no cell can take it. Returns false when the grid is hidden, has no selection or has no columns.</summary>
    public
    static
    bool FocusSelectedRow
    ( DataGrid table )
    {
        if ( !table.IsVisible || table.SelectedItem is not { } row || table.Columns.Count == 0 )
        {
            return false;
        }

        // ScrollIntoView followed by UpdateLayout makes the grid create the row now; a virtualised
        // row out of view has no container or cell to focus.
        table.ScrollIntoView( row );
        table.UpdateLayout();

        DataGridColumn? column = FirstShownColumn( table );

        if ( column == null )
        {
            return table.Focus();
        }

        // The current cell is set before focusing, so the grid's keyboard navigation starts from
        // that cell.
        table.CurrentCell = new DataGridCellInfo( row, column );

        // The cell content's visual parent is the DataGridCell. When the row or cell is not
        // realised, the focus falls back to the grid.
        return column.GetCellContent( row )?.Parent is DataGridCell { } cell ? cell.Focus() : table.Focus();
    }

    /// <summary>Returns the leftmost shown column, or null when none is shown.</summary>
    public
    static
    DataGridColumn? FirstShownColumn
    ( DataGrid table )
    => table.Columns.Where( c => c.Visibility == Visibility.Visible ).OrderBy( c => c.DisplayIndex ).FirstOrDefault();
}
