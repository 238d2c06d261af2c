/*
 * A user control whose markup only names its root Root. The code adds two bool dependency
 * properties, ShowChordLists and ShowAnywhere, with CLR wrappers.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelsaRel.App.Views;

/// <summary>The keyboard illustration with its chord lists.</summary>
public partial
class KeyboardHands : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to true, so the chord lists show unless a binding or setter turns them off.
    /// </summary>
    public
    static
    readonly DependencyProperty ShowChordListsProperty =
        DependencyProperty.Register( nameof(ShowChordLists), typeof( bool ), typeof( KeyboardHands ),
                                     new PropertyMetadata( true ) );

    /// <summary>
    /// Defaults to false.
    /// </summary>
    public
    static
    readonly DependencyProperty ShowAnywhereProperty =
        DependencyProperty.Register( nameof(ShowAnywhere), typeof( bool ), typeof( KeyboardHands ),
                                     new PropertyMetadata( false ) );

    public
    KeyboardHands
    ()
    {
        // Loads the control's XAML.
        InitializeComponent();
    }

    /// <summary>Whether the chord lists are shown.</summary>
    public
    bool ShowChordLists
    {
        get => (bool)GetValue( ShowChordListsProperty );
        set => SetValue( ShowChordListsProperty, value );
    }

    /// <summary>
    /// Bindings and styles go through ShowAnywhereProperty directly, not through this wrapper.
    /// </summary>
    public
    bool ShowAnywhere
    {
        get => (bool)GetValue( ShowAnywhereProperty );
        set => SetValue( ShowAnywhereProperty, value );
    }
}
