/*
 * Routes key presses for windows that share one MainViewModel. When the router is created it scans
 * the key map once for chords whose key names WPF cannot produce. On each attached window,
 * PreviewKeyDown runs a fixed order of checks: menus, the busy state, unbound chords, typing
 * contexts, whether pages are loaded, and the repeat rule. Only a press that passes all of them
 * reaches Execute. The inherited OwnsKeys attached property lets any control ask to be treated
 * like a text box. Attach and Detach should be paired, because the window's event keeps the router
 * reachable until Detach runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SelsaRel.App.ViewModels;
using SelsaRel.Core;
using SelsaRel.Core.Commands;
using WpfKey = System.Windows.Input.Key;

namespace SelsaRel.App.Services;

/// <summary>The one place that routes keyboard input for a window — the application-wide PreviewKeyDown
/// handler: every chord in the KeyMap runs the bound command through MainViewModel.Execute; unbound chords
/// are offered to UnboundChordHandler. Text-editing conventions are left to text boxes, so Ctrl+A in a
/// pile name still selects the text.</summary>
public sealed class KeyRouter
{
    private readonly MainViewModel _viewModel;

    /// <summary>Key-map chords that can never fire because they use a key name WpfKeyNames doesn't know
    /// — found once, when the router is created.</summary>
    public IReadOnlyList<string> UnreachableChords { get; }

    /// <summary>Receives a chord nothing is bound to, with the window it was pressed in. Returns true once
    /// it handled the chord. Not called for auto-repeats.</summary>
    public Func<Window?, KeyChord, bool>? UnboundChordHandler { get; set; }

    /// <summary>
    /// UnreachableChords reflects the key map at construction, while routing reads
    /// _viewModel.KeyMap again on every press.
    /// </summary>
    public KeyRouter(MainViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        UnreachableChords = FindUnreachableChords(viewModel.KeyMap);
    }

    /// <summary>Marks an element (and, inherited, its children) as owning its own keyboard input: while
    /// focus is there, chords are treated as while typing and unbound navigation keys pass through.</summary>
    public static readonly DependencyProperty OwnsKeysProperty =
        DependencyProperty.RegisterAttached("OwnsKeys", typeof(bool), typeof(KeyRouter),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Whether an element belongs to something that owns its own keyboard.</summary>
    public static bool GetOwnsKeys(DependencyObject element) => (bool)element.GetValue(OwnsKeysProperty);

    /// <summary>
    /// Setting OwnsKeys on a container covers its descendants through property inheritance, unless
    /// a descendant sets it back to false.
    /// </summary>
    public static void SetOwnsKeys(DependencyObject element, bool value) =>
        element.SetValue(OwnsKeysProperty, value);

    /// <summary>Routes a window's key presses at preview — first arrival of the event, so a focused child
    /// (the find box, the file list) cannot swallow a chord first.</summary>
    public void Attach(Window window) => window.PreviewKeyDown += OnPreviewKeyDown;

    public void Detach(Window window) => window.PreviewKeyDown -= OnPreviewKeyDown;

    /// <summary>
    /// The order of the checks below matters: each one returns early and leaves the key to the
    /// focused control unless it sets Handled.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled)
            return;
        WpfKey key = WpfKeyNames.RealKey(e);
        // A press of a modifier key on its own stops here, so holding Ctrl alone never resolves a
        // chord.
        if (WpfKeyNames.IsModifierOrNone(key))
            return;
        var focused = Keyboard.FocusedElement as DependencyObject;
        if (IsInsideMenu(focused)) // menus handle their own keys.
            return;

        // The busy check comes before any lookup in the key map, so no bound command can start
        // while work is running. Setting Handled keeps the key from the focused control too.
        if (_viewModel.IsBusy)
        {
            // Busy: swallow every key; Escape cancels the running work.
            if (key == WpfKey.Escape)
                _viewModel.CancelBusy();
            e.Handled = true;
            return;
        }

        KeyChord chord = WpfKeyNames.ChordOf(key);
        // TryResolve returns the bound command and the chord as it is written in the map. The
        // mapped chord's IsSafeWhileTyping is checked below as well as the chord that was pressed.
        if (!_viewModel.KeyMap.TryResolve(chord, out CommandId command, out KeyChord bound))
        {
            // A chord nothing is bound to goes to the unbound-chord handler first (not for auto-repeats).
            if (!e.IsRepeat && UnboundChordHandler?.Invoke(sender as Window, chord) == true)
            {
                e.Handled = true;
                return;
            }

            // With pages loaded, an unbound navigation key is swallowed unless a text box or an element
            // that owns its keys has focus.
            if (_viewModel.HasPages && IsListNavigationKey(key) && !IsTextInput(focused) && !OwnsKeys(focused))
                e.Handled = true;
            // Other unbound keys, and navigation keys when no pages are loaded, reach the focused
            // control untouched.
            return;
        }

        bool textContext = IsTextInput(focused);
        // Typing context example: the focus is in a text box and the chord is bound. If either the
        // pressed chord or the bound chord is not safe while typing, the method returns without
        // setting Handled, so the text box receives the key.
        if ((textContext || OwnsKeys(focused))
            && (!chord.IsSafeWhileTyping || !bound.IsSafeWhileTyping))
        {
            // While typing, only chords that are safe on both sides run a command; the rest are left to
            // the focused control.
            return;
        }

        // In a text box these two commands leave the key to the editor, so the key stays with the
        // box's caret.
        bool editorOwnsCaret = textContext
            && command is CommandId.PreviousPage or CommandId.NextPage;
        if (editorOwnsCaret)
            return;

        // A chord a text box uses for editing keeps its in-box meaning there; anywhere else it is ours.
        if (textContext && IsTextEditingChord(key, chord.Modifiers))
            return;

        // Commands that need pages do nothing while none are loaded.
        if (!_viewModel.HasPages && _viewModel.NeedsPages(command))
            return;

        // Handled before Execute runs, so an auto-repeat doesn't reach wherever focus lands.
        e.Handled = true;
        // A repeat of a command that doesn't allow repeats is still marked handled but not
        // executed, so holding the key runs the command once.
        if (e.IsRepeat && !CommandInfo.AllowsRepeat(command))
            return;
        // Execute receives a source description built from the chord's display form, for example
        // "key " followed by that text.
        _viewModel.Execute(command, "key " + chord.ToDisplayString());
    }

    /// <summary>Every chord in the map whose key name isn't a WPF key name, so it can never fire; each is
    /// logged once.</summary>
    private static List<string> FindUnreachableChords(KeyMap map)
    {
        // Key names are compared by ordinal, so a name that differs from a WPF key name only in
        // case counts as unknown.
        var known = new HashSet<string>(WpfKeyNames.All, StringComparer.Ordinal);
        var unreachable = new List<string>();
        // A chord may be listed more than once here only if the map's Bindings yields it more than
        // once; each listing also logs its own warning.
        foreach (var (chord, command) in map.Bindings)
        {
            if (!known.Contains(chord.Key))
            {
                string message = $"'{chord}' ({command}) uses '{chord.Key}', which is not a WPF key name, so it can never fire.";
                unreachable.Add(message);
                AppLog.Warn("Key map: " + message);
            }
        }
        return unreachable;
    }

    /// <summary>The keys a list control spends on navigation: arrows, paging, Home/End, Tab and Enter.</summary>
    private static bool IsListNavigationKey(WpfKey key) =>
        key is WpfKey.Tab or WpfKey.Enter
            or WpfKey.Up or WpfKey.Down or WpfKey.Left or WpfKey.Right
            or WpfKey.Home or WpfKey.End or WpfKey.Prior or WpfKey.Next;

    /// <summary>A chord the focused text box keeps for its own editing.</summary>
    private static bool IsTextEditingChord(WpfKey key, KeyModifiers modifiers) =>
        modifiers is KeyModifiers.Control or (KeyModifiers.Control | KeyModifiers.Shift) &&
        key is WpfKey.A or WpfKey.X or WpfKey.C or WpfKey.V
            or WpfKey.Back or WpfKey.Insert or WpfKey.Delete
            or WpfKey.Home or WpfKey.End
            or WpfKey.Left or WpfKey.Right or WpfKey.Up or WpfKey.Down;

    /// <summary>The focused element is something the user is typing into: a text box, a password box, or an
    /// editable combo box.</summary>
    private static bool IsTextInput(DependencyObject? element) =>
        element is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox
            || element is System.Windows.Controls.ComboBox combo && combo.IsEditable;

    /// <summary>Whether the element owns its own keyboard; false when the element is null.</summary>
    private static bool OwnsKeys(DependencyObject? element) =>
        element != null && GetOwnsKeys(element);

    /// <summary>Whether the element sits inside a menu.</summary>
    private static bool IsInsideMenu(DependencyObject? element)
    {
        // Walks up from the focused element until there is no parent. Any MenuBase ancestor
        // counts, which includes both Menu and ContextMenu.
        for (DependencyObject? node = element; node != null; node = ParentOf(node))
            if (node is System.Windows.Controls.Primitives.MenuBase)
                return true;
        return false;
    }

    /// <summary>Visual parent if the element is part of the visual tree, else the logical parent (so
    /// content outside the visual tree still walks up through its logical container).</summary>
    private static DependencyObject? ParentOf(DependencyObject element) =>
        element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
}
