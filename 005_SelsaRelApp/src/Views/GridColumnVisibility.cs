/*
 * Keeps a WPF DataGrid's keyed columns shown or hidden according to the per-grid hidden keys held
 * in AppSettings, and builds the header context menu whose checkable entries toggle them. The
 * constructor creates one GridColumnChoice per offered column and fills the menu, and Attach then
 * supplies the settings. After that, every toggle, SetShown or ShowAll writes the hidden list and
 * runs Apply. Apply is the single place that sets column visibility, refreshes each choice's check
 * mark and enabled state, re-queries the Show all command and moves the current cell off a column
 * that vanished. SetMode renames entries and headers and does not affect visibility.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Controls;
using SelsaRel.Core.Layout;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Views;

/// <summary>Binds one data grid to the shared <see cref="GridColumns"/> menu and state.</summary>
/// <remarks>
/// <para>The column choices are built once, and the menu's toggles bind to them. <see cref="Refresh"/> shows or
/// hides each column against the settings; <see cref="SetMode"/> renames the entries and the matching column
/// headers, which it finds by <see cref="GridColumn.Key"/>.</para>
/// <para>The menu hangs on the grid itself. A right click opens it only on the column headers; elsewhere the
/// opening is marked handled, unless an element on the way up carries a context menu of its own.</para>
/// <para>When hiding a column drops the grid's current cell, the cell moves to the first shown column, and the
/// keyboard focus goes back to the selected row if the grid held it.</para>
/// </remarks>
[SuppressMessage("Major Code Smell", "S1172:Unused method parameters should be removed",
    Justification = "Event handlers keep their delegate signatures.")]
public sealed
class GridColumnVisibility
{
    /// <summary>Marks a column as toggleable, naming the setting its visibility is stored under.</summary>
    /// <remarks>
    /// Columns without a key are left alone. The key, not the header, identifies a column, because
    /// <see cref="SetMode"/> renames the headers.
    /// </remarks>
    public static readonly DependencyProperty ColumnKeyProperty =
        DependencyProperty.RegisterAttached("ColumnKey", typeof(string), typeof(GridColumnVisibility));

    /// <summary>
    /// The grid whose Columns Apply walks and whose ContextMenu the constructor replaces.
    /// </summary>
    private readonly DataGrid                 _table;
    /// <summary>
    /// Null until Attach supplies settings. Hidden, SetShown and ShowAll each test for null, so
    /// until then nothing is written and no column counts as hidden.
    /// </summary>
    private          AppSettings              _settings  = null!;

    /// <param name="table">The grid this guard adopts. It takes over the grid's context menu.</param>
    /// <param name="grid">The grid, which owns a setting of its own.</param>
    public
    GridColumnVisibility
    (DataGrid table, WorkspaceGrid grid)
    {
        _table  = table ?? throw new ArgumentNullException( nameof(table) );
        Grid    = grid;
        // One choice per offered column, in GridColumns' order. CanHide is fixed when the choice
        // is created. Passing Toggle as the callback routes every menu click back through
        // SetShown. The rows word, "page" for the Pages grid and "document" for any other, only
        // feeds the choice's AlwaysShownNote text.
        Choices = GridColumns.Offered( grid ).Select(
                      column => new GridColumnChoice( column, GridColumns.CanHide( grid, column.Key ), Toggle,
                                                      grid == WorkspaceGrid.Pages ? "page" : "document" ) ).ToList();

        // CanExecute reads the live hidden list each time it is queried, so the command's enabled
        // state only changes when Apply calls NotifyCanExecuteChanged.
        ShowAllCommand = new RelayCommand( ShowAll, () => GridColumns.AnyHidden( Hidden(), Grid ) );

        var menu = new ContextMenu();
        // Underscores mark access keys in WPF headers, so they are stripped from the accessible
        // name; a header "_Pages" would give "Pages columns".
        AutomationProperties.SetName( menu, GridColumns.MenuHeader( grid ).Replace( "_", "", StringComparison.Ordinal ) + " columns" );
        FillMenu( menu.Items );
        // Any context menu the grid already had is replaced; OnContextMenuOpening then limits
        // where this one can open.
        _table.ContextMenu        = menu;
        _table.ContextMenuOpening += OnContextMenuOpening;
    }


    /// <summary>Reads the key a column's visibility is stored under.</summary>
    public static
    string? GetColumnKey
    (DependencyObject column)
    => (string?)column.GetValue( ColumnKeyProperty );


    /// <summary>Sets the key a column's visibility is stored under.</summary>
    public static
    void SetColumnKey
    (DependencyObject column, string value)
    => column.SetValue( ColumnKeyProperty, value );


    /// <summary>The grid this guard is bound to.</summary>
    public WorkspaceGrid Grid { get; }


    /// <summary>The column choices the menu offers, created once.</summary>
    public IReadOnlyList<GridColumnChoice> Choices { get; }


    /// <summary>Shows every hidden column again. Disabled while none is hidden.</summary>
    public IRelayCommand ShowAllCommand { get; }


    /// <summary>Tells whether a column key applies to the open document; columns that do not are hidden and
    /// their menu entries disabled.</summary>
    public
    Func<string, bool>? Applies
    {
        // Init-only, so it is set in the object initializer. While it is null, AppliesNow treats
        // every key as applicable.
        get; init;
    }


    /// <summary>The greyed menu entry's explanation - why that column cannot show for the document.</summary>
    public
    Func<string, string?>? NotApplicableNote
    {
        // Consulted only for keys that Applies rejects; its result becomes the choice's
        // NotApplicableNote and so the disabled entry's tooltip.
        get; init;
    }


    /// <summary>Shows or hides each column again against the settings.</summary>
    public void
    Refresh
    ()
    {
        // Re-runs Apply without writing the settings, so columns and entries follow changed
        // answers from Applies.
        Apply();
    }


    /// <summary>Switches every menu entry, and the grid's matching column headers, to the names of the given mode.</summary>
    public void
    SetMode
    (bool splitName)
    {
        // Each mode's column is derived from Base rather than from the current Column, so
        // switching modes back and forth always yields the same names.
        foreach ( GridColumnChoice choice in Choices )
        {
            GridColumn column = GridColumns.InMode( Grid, choice.Base, splitName );
            choice.Rename( column );

            // Columns are matched by key, so unkeyed columns keep their XAML headers. The header
            // is written only when it differs, which leaves an unchanged header untouched.
            foreach ( DataGridColumn gridColumn in _table.Columns )
            {
                if ( GetColumnKey( gridColumn ) == column.Key && !Equals( gridColumn.Header, column.Header ) )
                {
                    gridColumn.Header = column.Header;
                }
            }
        }
    }


    /// <summary>Attaches the settings source the menu toggles read and write, then applies them.</summary>
    public void
    Attach
    (AppSettings settings)
    {
        // Applying at once makes the columns reflect the stored choices as soon as the settings
        // arrive.
        _settings = settings;
        Apply();
    }


    /// <summary>Shows or hides a single column and keeps the menu in step.</summary>
    public void
    SetShown
    (string key, bool shown)
    {
        if ( _settings != null )
        {
            // Hands this grid's hidden list from the settings to GridColumns.SetHidden with the
            // inverted flag.
            GridColumns.SetHidden( GridColumns.HiddenIn( _settings, Grid ), Grid, key, !shown );
        }

        // Runs even without settings, so the check marks are re-asserted from the unchanged state.
        Apply();
    }


    /// <summary>Shows every column again, as the <em>Show all columns</em> entry promises.</summary>
    public void
    ShowAll
    ()
    {
        if ( _settings != null )
        {
            // Clears this grid's hidden keys through GridColumns; the Apply below then shows the
            // columns again.
            GridColumns.ShowAll( GridColumns.HiddenIn( _settings, Grid ), Grid );
        }

        Apply();
    }


    /// <summary>Fills a menu with the grid's toggles and the <em>Show all columns</em> entry, in the grid's order.
    /// Entries of columns that cannot be hidden are disabled.</summary>
    public void
    FillMenu
    (ItemCollection items)
    {
        // Each call adds new items bound to the same choices, so every menu filled this way stays
        // in step with the others.
        foreach ( GridColumnChoice choice in Choices )
        {
            var item = new CommandMenuItem { IsCheckable = true };
            // Both bindings are one way: the entries only reflect the choice, and the state
            // changes only through the command and Apply.
            item.SetBinding( HeaderedItemsControl.HeaderProperty, new Binding( nameof(GridColumnChoice.MenuText) ) { Source = choice, Mode = BindingMode.OneWay } );
            item.SetBinding( MenuItem.IsCheckedProperty,          new Binding( nameof(GridColumnChoice.IsShown) ) { Source  = choice, Mode = BindingMode.OneWay } );

            if ( choice.CanHide )
            {
                // The command's CanExecute is the choice's applicability, so the entry greys out
                // while its column does not apply to the open document.
                item.Command = choice.ToggleCommand;

                // The tooltip explains why the entry is disabled when its column does not apply.
                item.SetBinding( FrameworkElement.ToolTipProperty, new Binding( nameof(GridColumnChoice.NotApplicableNote) ) { Source = choice, Mode = BindingMode.OneWay } );
                // WPF hides tooltips on disabled elements unless ShowOnDisabled is set.
                ToolTipService.SetShowOnDisabled( item, true );
            }
            else
            {
                // A column that cannot be hidden gets no command and stays disabled for good. The
                // tooltip and the automation help text say why.
                item.IsEnabled = false;
                item.SetBinding( FrameworkElement.ToolTipProperty, new Binding( nameof(GridColumnChoice.AlwaysShownNote) ) { Source = choice, Mode = BindingMode.OneWay } );
                ToolTipService.SetShowOnDisabled( item, true );
                AutomationProperties.SetHelpText( item, "Always shown" );
            }

            items.Add( item );
        }

        items.Add( new Separator() );
        // The underscore makes "w" the entry's access key.
        items.Add( new MenuItem { Header = "Sho_w all columns", Command = ShowAllCommand } );
    }

    /// <summary>Reads the hidden column keys the settings hold for this grid, or none before settings are attached.</summary>
    private IReadOnlyCollection<string>
    Hidden
    () => _settings is { } settings ? GridColumns.HiddenIn( settings, Grid ) : new List<string>();

    /// <summary>Reads whether a column key applies to the open document; applicable when the grid declares no such check.</summary>
    private bool
    AppliesNow
    (string key) => Applies?.Invoke( key ) ?? true;

    /// <summary>
    /// IsShown also reflects applicability, but the toggle command is disabled for columns that
    /// don't apply. For any entry that can run the command, IsShown therefore equals the stored
    /// setting, and the toggle inverts it.
    /// </summary>
    private void
    Toggle
    (GridColumnChoice choice)
    => SetShown( choice.Column.Key, !choice.IsShown );

    /// <summary>Puts the columns' visibility and the menu's check marks in step with the settings. Only keyed columns
    /// the grid offers are touched; the rest keep their state. The current cell is moved off a column that got hidden.</summary>
    private void
    Apply
    ()
    {
        // The focus is read before any column collapses, so the result reflects whether the grid
        // held focus before a focused cell's column disappeared.
        IReadOnlyCollection<string> hidden = Hidden();
        bool hadFocus = HoldsFocus();

        foreach ( DataGridColumn column in _table.Columns )
        {
            string? key = GetColumnKey( column );

            // Unkeyed columns and keys this grid doesn't offer are skipped and keep their XAML
            // visibility.
            if ( key == null || !GridColumns.IsOffered( Grid, key ) )
            {
                continue;
            }

            // A column that does not apply to the open document is hidden whatever the settings say.
            Visibility visibility = GridColumns.IsHidden( hidden, Grid, key ) ? Visibility.Collapsed : Visibility.Visible;

            // Applicability overrides the settings. A column not hidden in the settings but
            // rejected by Applies still collapses.
            if ( !AppliesNow( key ) )
            {
                visibility = Visibility.Collapsed;
            }

            // Only a changed value is written, so columns already in the right state are left
            // untouched.
            if ( column.Visibility != visibility )
            {
                column.Visibility = visibility;
            }
        }

        // Choices get the settings state and the applicability separately. For example, a key not
        // hidden in the settings but rejected by Applies gives shown=true and applicable=false:
        // IsShown is false, the entry is unchecked, disabled and carries the note. When the column
        // applies again, it comes back checked without any change to the settings.
        foreach ( GridColumnChoice choice in Choices )
        {
            bool applies = AppliesNow( choice.Column.Key );
            choice.Refresh( !GridColumns.IsHidden( hidden, Grid, choice.Column.Key ),
                            applies, applies ? null : NotApplicableNote?.Invoke( choice.Column.Key ) );
        }

        // Visibility may have changed, so Show all re-evaluates whether any column is hidden.
        ShowAllCommand.NotifyCanExecuteChanged();
        // Runs after every column has its new visibility, so FirstShownColumn sees the final
        // state.
        KeepCurrentCellShown( hadFocus );
    }

    /// <summary>Moves the grid's current cell onto the first shown column when its column got hidden, keeping the row,
    /// and puts the keyboard focus back on the selected row if the grid held it.</summary>
    private void
    KeepCurrentCellShown
    (bool hadFocus)
    {
        DataGridColumn? current = _table.CurrentColumn;

        // Nothing to do when there is no current column or it is still visible.
        if ( current == null || current.Visibility == Visibility.Visible )
        {
            return;
        }

        object? item  = _table.CurrentItem;
        // With no current item there is no row to keep, and with no visible column there is
        // nowhere to move; both cases leave the cell alone.
        DataGridColumn? shown = item == null ? null : GridFocus.FirstShownColumn( _table );

        if ( shown == null )
        {
            return;
        }

        // Keeps the same row and moves to the leftmost visible column by display index.
        _table.CurrentCell = new DataGridCellInfo( item, shown );

        if ( hadFocus )
        {
            // Queued at Input priority, which is below the layout and render priorities. The focus
            // therefore lands after the grid has laid out the collapsed column.
            _table.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Input,
                                           new Action( () => GridFocus.FocusSelectedRow( _table ) ) );
        }
    }

    /// <summary>Whether the grid holds the keyboard focus, either directly or as the focused element of its focus scope.</summary>
    private
    bool HoldsFocus
    ()
    => _table.IsKeyboardFocusWithin
    || FocusManager.GetFocusScope( _table ) is { } scope
    && FocusManager.GetFocusedElement( scope ) is Visual focused
    && ( ReferenceEquals( focused, _table ) || focused.IsDescendantOf( _table ) );

    /// <summary>Lets the columns menu open only on the column headers. A press on an element that carries its own
    /// context menu is left alone; any other press inside the grid marks the opening handled.</summary>
    private void
    OnContextMenuOpening
    (object sender, ContextMenuEventArgs e)
    {
        // Walks from the pressed element up to the grid. ParentOf switches to logical parents for
        // content elements that are not visuals.
        for ( DependencyObject? element = e.OriginalSource as DependencyObject;
              element != null && element != _table;
              element = ParentOf( element ) )
        {
            // A press in the header row returns with Handled still false, so the columns menu
            // opens.
            if ( element is DataGridColumnHeader or DataGridColumnHeadersPresenter )
            {
                return;
            }

            // An element on the way up with its own context menu also returns unhandled, so that
            // element's menu is not suppressed.
            if ( ContextMenuService.GetContextMenu( element ) != null )
            {
                return;
            }
        }

        // Reached only when the walk met the grid itself or ran out of parents, as for a row, a
        // cell or empty space, so the grid's menu stays closed.
        e.Handled = true;
    }

    /// <summary>A press's parent for the walk above: the visual tree while it lasts, and the logical one above it.</summary>
    private static
    DependencyObject? ParentOf
    (DependencyObject element)
    => element is Visual or System.Windows.Media.Media3D.Visual3D
        ? VisualTreeHelper.GetParent( element ) ?? LogicalTreeHelper.GetParent( element )
        : LogicalTreeHelper.GetParent( element );
}
