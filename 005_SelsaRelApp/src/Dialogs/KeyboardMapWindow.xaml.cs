/*
 * Shows the keyboard map sheet for a KeyMap and lets the keyboard drive it. Navigation keys
 * pressed without modifiers scroll the sheet, and any other chord is looked up in the map so that
 * Close and the keyboard-shortcuts command work here too. The view model is built from the same
 * map and disposed when the window closes. Customize opens the shortcuts editor modally over this
 * window, and Print passes the map and mode to the shortcut sheet printer.
 */
using SelsaRel.App.Services;
using SelsaRel.App.ViewModels;
using SelsaRel.Core.Commands;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The whole keyboard, in one sheet a person could put by the screen and walk around the app learning.
/// The keys come from the current <see cref="KeyMap"/>, so what the sheet promises is what the key does,
/// remaps included. The application's normal close keys dismiss it.
/// </summary>
public partial class KeyboardMapWindow : Window
{
    private readonly KeyMap _keyMap;
    private readonly KeyboardMapViewModel _viewModel;

    public KeyboardMapWindow(KeyMap keyMap, bool splitName = false)
    {
        _keyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
        InitializeComponent();
        _viewModel = new KeyboardMapViewModel(keyMap, false, splitName);
        DataContext = _viewModel;
        // Disposing on Closed ties the view model's lifetime to this window.
        Closed += (_, _) => _viewModel.Dispose();
        PreviewKeyDown += OnPreviewKeyDown;
        DialogHost.FocusOnLoad(this, CloseButton);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = WpfKeyNames.RealKey(e);
        if (WpfKeyNames.IsModifierOrNone(key))
            return;
        /* Scrolling is what this window is for, and the window has no text to type into, so the arrow, page,
           Home and End keys scroll it. Only when no modifier is held: those keys, with any modifier, are still
           the application's own commands and must reach them. */
        if (Keyboard.Modifiers == ModifierKeys.None)
        {
            switch (key)
            {
                case Key.Down: Scroller.LineDown(); e.Handled = true; return;
                case Key.Up: Scroller.LineUp(); e.Handled = true; return;
                case Key.Next: Scroller.PageDown(); e.Handled = true; return;
                case Key.Prior: Scroller.PageUp(); e.Handled = true; return;
                case Key.Home: Scroller.ScrollToTop(); e.Handled = true; return;
                case Key.End: Scroller.ScrollToBottom(); e.Handled = true; return;
            }
        }
        // Auto-repeat is ignored, so holding the close key acts only once; only ShowShortcuts
        // (which closes the map) and CustomizeShortcuts are handled here, and every other
        // resolved command passes on unhandled.
        if (e.IsRepeat || !_keyMap.TryResolve(WpfKeyNames.ChordOf(key), out var command))
            return;
        if (command == CommandId.ShowShortcuts)
        {
            e.Handled = true;
            Close();
        }
        else if (command == CommandId.CustomizeShortcuts)
        {
            e.Handled = true;
            OpenCustomizer();
        }
    }

    /// <summary>Rebinding is <see cref="ShortcutsWindow"/>'s job; the map offers the way there and makes
    /// no recommendations itself.</summary>
    private void OnCustomize(object sender, RoutedEventArgs e) => OpenCustomizer();

    private void OpenCustomizer()
    {
        DialogHost.ShowModal(new ShortcutsWindow(_keyMap), this, false);
    }

    private void OnPrint(object sender, RoutedEventArgs e)
        => ShortcutSheet.Print(this, _keyMap, _viewModel.IsSplitName);
}
