/*
 * Holds one column's menu entry as a bindable object: its current names, whether the settings show
 * it, whether it applies to the open document, and its toggle command. GridColumnVisibility
 * creates each choice, calls Rename when the name mode changes and Refresh on every Apply; menu
 * items bind to its properties one way.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.Core.Layout;

namespace SelsaRel.App.Views;

/// <summary>One column's entry in a grid's column menu: its names, whether it is shown, and the command that
/// toggles it.</summary>
public sealed
class GridColumnChoice : ObservableObject
{
    /// <summary>
    /// Names what each row stands for and is used only in AlwaysShownNote; a header "Page" with
    /// rows "page" reads "Page names each page, so it is always shown."
    /// </summary>
    private readonly string _rows;
    /// <summary>
    /// Both flags start true, so a new choice reads as shown and enabled until its first Refresh.
    /// </summary>
    private          bool   _isShown       = true;
    private          bool   _isApplicable  = true;

    internal
    GridColumnChoice
    (GridColumn column, bool canHide, Action<GridColumnChoice> toggle, string rows = "row")
    {
        Base        = column;
        Column      = column;
        CanHide     = canHide;
        _rows       = rows;
        // The command passes this choice to the owner's callback. Its CanExecute reads
        // _isApplicable, which is why Refresh must raise NotifyCanExecuteChanged when that value
        // flips.
        ToggleCommand = new RelayCommand( () => toggle( this ), () => _isApplicable );
    }

    /// <summary>The column as the grid offers it, from which each mode's names are derived.</summary>
    internal GridColumn Base { get; }

    /// <summary>The column under the current mode's names.</summary>
    public GridColumn Column { get; private set; }
    /// <summary>
    /// Derived from Column, so Rename raises a notification for it as well.
    /// </summary>
    public string MenuText => Column.MenuText;

    /// <summary>The explanation riding a column whose menu entry is greyed out as always shown.</summary>
    public
    string AlwaysShownNote => Column.Header + " names each " + _rows + ", so it is always shown.";

    internal
    void Rename( GridColumn column )
    {
        // When the column is equal to the current one, no change notification is raised.
        if ( Column == column )
        {
            return;
        }

        Column = column;
        // MenuText and AlwaysShownNote are computed from Column and have no notifications of their
        // own, so each is raised here or its bindings would keep the old names.
        OnPropertyChanged( nameof(Column) );
        OnPropertyChanged( nameof(MenuText) );
        OnPropertyChanged( nameof(AlwaysShownNote) );
    }

    public bool                         CanHide       { get; }
    public IRelayCommand                ToggleCommand { get; }

    /// <summary>Whether the column is shown: chosen in the settings and applicable to the open document.</summary>
    public bool IsShown => _isShown && _isApplicable;

    /// <summary>Why the column does not apply to the open document, or null when it does.</summary>
    public string? NotApplicableNote { get; private set; }

    /// <summary>
    /// IsShown and NotApplicableNote are raised on every call, even when unchanged. The command is
    /// re-queried only when applicability flips.
    /// </summary>
    internal
    void Refresh( bool shown, bool applicable = true, string? notApplicableNote = null )
    {
        _isShown = shown;

        bool toggleChanged = _isApplicable != applicable;
        _isApplicable        = applicable;
        NotApplicableNote    = notApplicableNote;

        OnPropertyChanged( nameof(IsShown) );
        OnPropertyChanged( nameof(NotApplicableNote) );

        if ( toggleChanged )
        {
            ToggleCommand.NotifyCanExecuteChanged();
        }
    }
}
