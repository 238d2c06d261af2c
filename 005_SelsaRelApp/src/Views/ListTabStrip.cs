/*
 * A horizontal StackPanel that groups ListTab radio buttons and presents them to UI Automation as
 * a tab control. Its automation peer reports the Tab control type and implements the Selection
 * pattern, answering from whichever direct-child ListTab is checked. ShowCounts inherits down the
 * tree, so setting it on the strip or higher reaches every tab.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace SelsaRel.App.Views;

/// <summary>A horizontal strip of <see cref="ListTab"/> radio buttons, exposed to UI Automation as a tab control with
/// a single selection.</summary>
public sealed
class ListTabStrip : StackPanel
{
    /// <summary>Whether the tabs show their counts - an inherited attached property, so it reaches every tab below
    /// the element it is set on.</summary>
    public static readonly DependencyProperty ShowCountsProperty =
        DependencyProperty.RegisterAttached( "ShowCounts", typeof( bool ), typeof( ListTabStrip ),
                                             new FrameworkPropertyMetadata( true, FrameworkPropertyMetadataOptions.Inherits ) );

    /// <summary>
    /// The peer answers the Selection pattern itself, reading the strip it wraps.
    /// </summary>
    private
    sealed class ListTabStripAutomationPeer
    (
        ListTabStrip strip
    )
    : FrameworkElementAutomationPeer( strip ), ISelectionProvider
    {
        protected override
        AutomationControlType GetAutomationControlTypeCore
        () => AutomationControlType.Tab;

        protected override
        string GetClassNameCore
        () => nameof(ListTabStrip);

        /// <summary>
        /// Returning the peer for Selection lets clients query the selected tab; other patterns
        /// fall through to the base.
        /// </summary>
        public override
        object? GetPattern
        ( PatternInterface patternInterface )
        => patternInterface == PatternInterface.Selection ? this : base.GetPattern( patternInterface );

        /// <summary>
        /// One tab at a time, and one is expected, matching the radio buttons' behaviour.
        /// </summary>
        public bool CanSelectMultiple => false;
        public bool IsSelectionRequired => true;

        public IRawElementProviderSimple[] GetSelection()
        {
            // Takes the first checked tab; when none is checked the selection is an empty array.
            ListTab? selected = strip.Tabs.FirstOrDefault( tab => tab.IsChecked == true );
            AutomationPeer? peer = selected == null ? null : UIElementAutomationPeer.CreatePeerForElement( selected );

            return peer == null ? [] : [ProviderFromPeer( peer )];
        }
    }

    public
    ListTabStrip
    ()
    {
        Orientation = Orientation.Horizontal;
    }

    /// <summary>Whether the tabs show their counts.</summary>
    public static
    bool GetShowCounts
    ( DependencyObject element )
    => (bool)element.GetValue( ShowCountsProperty );

    /// <summary>Whether the tabs show their counts.</summary>
    public static
    void SetShowCounts
    ( DependencyObject element,
      bool             value )
    => element.SetValue( ShowCountsProperty, value );

    /// <summary>
    /// Only direct children count, so a ListTab nested in another panel is not part of the strip's
    /// set or selection.
    /// </summary>
    internal
    IEnumerable<ListTab> Tabs
    => Children.OfType<ListTab>();

    /// <summary>
    /// WPF calls this to create the peer that makes the strip read as a tab control.
    /// </summary>
    protected override
    AutomationPeer OnCreateAutomationPeer
    ()
    => new ListTabStripAutomationPeer( this );
}
