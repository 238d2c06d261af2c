/*
 * A RadioButton that carries a count string and, through its automation peer, reports itself as a
 * TabItem with the SelectionItem pattern. Assistive tools therefore read a ListTabStrip's radio
 * buttons as tabs. Selection is the IsChecked value: Select checks the tab, and adding or removing
 * selection is refused where it would break the single selection. Position and size in the set
 * fall back to the tab's place among its parent strip's tabs.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SelsaRel.App.Views;

/// <summary>A tab in a <see cref="ListTabStrip"/>, showing a list's name and its count.</summary>
/// <remarks>
/// Its automation peer reports it as a tab item that is selected within its strip.
/// </remarks>
public sealed
class ListTab : RadioButton
{
    /// <summary>
    /// The count defaults to an empty string.
    /// </summary>
    public
    static
    readonly DependencyProperty CountProperty
        = DependencyProperty.Register( nameof(Count), typeof( string ), typeof( ListTab ), new PropertyMetadata( "" ) );

    private
    sealed class ListTabAutomationPeer
    (
        ListTab tab
    )
    : RadioButtonAutomationPeer( tab ), ISelectionItemProvider
    {
        protected override
        AutomationControlType GetAutomationControlTypeCore
        () => AutomationControlType.TabItem;

        /// <summary>The class name of a standard tab item.</summary>
        protected override
        string GetClassNameCore
        () => "TabItem";

        protected override
        int GetPositionInSetCore()
        {
            int position = base.GetPositionInSetCore();

            // Used when the base reports no position and the parent is a strip: the 1-based index
            // among the strip's tabs, so the third tab gives IndexOf 2 and position 3. If the tab
            // is not found, the base value stays.
            return position > 0 || Strip() is not { } strip ? position : strip.Tabs.ToList().IndexOf( tab ) is >= 0 and var pos ? pos + 1 : position;
        }

        protected override
        int GetSizeOfSetCore()
        {
            int size = base.GetSizeOfSetCore();

            // Likewise, the number of ListTab children when the base reports no size.
            return size > 0 || Strip() is not { } strip ? size : strip.Tabs.Count();
        }

        bool ISelectionItemProvider.IsSelected => tab.IsChecked == true;

        /// <summary>
        /// The container is the parent strip's peer, linking this item to the strip's Selection
        /// pattern; without a strip parent it is null.
        /// </summary>
        IRawElementProviderSimple? ISelectionItemProvider.SelectionContainer
        {
            get
            {
                AutomationPeer? peer = Strip() is { } strip ? UIElementAutomationPeer.CreatePeerForElement( strip ) : null;

                return peer == null ? null : ProviderFromPeer( peer );
            }
        }

        void ISelectionItemProvider.Select()
        {
            // UI Automation expects ElementNotEnabledException when a disabled element is asked to
            // select.
            if ( !IsEnabled() )
            {
                throw new ElementNotEnabledException();
            }

            // SetCurrentValue keeps any binding on IsChecked. Checking one radio button unchecks
            // the others in its group.
            tab.SetCurrentValue( ToggleButton.IsCheckedProperty, true );
        }

        void ISelectionItemProvider.AddToSelection()
        {
            // Adding an already selected tab does nothing; adding any other is refused, since only
            // one tab can be selected.
            if ( tab.IsChecked != true )
            {
                throw new InvalidOperationException( "The list tabs select one tab at a time." );
            }
        }

        void ISelectionItemProvider.RemoveFromSelection()
        {
            // Removing an unselected tab does nothing; removing the selected one is refused, since
            // one must stay selected.
            if ( tab.IsChecked == true )
            {
                throw new InvalidOperationException( "One list tab is always selected." );
            }
        }

        /// <summary>The strip holding the tab, if any.</summary>
        private
        ListTabStrip? Strip
        () => tab.Parent as ListTabStrip;
    }

    /// <summary>The count the tab shows, as text.</summary>
    public
    string Count
    {
        get => (string)GetValue( CountProperty );
        set => SetValue( CountProperty, value );
    }

    /// <summary>
    /// WPF calls this to create the peer that reports the tab as a TabItem.
    /// </summary>
    protected override
    AutomationPeer OnCreateAutomationPeer
    ()
    => new ListTabAutomationPeer( this );
}
