/*
 * Edits a document name in a single-line TextBox. Open records where keyboard focus was, focuses
 * the box with everything selected, and starts watching the window for clicks outside it. Tab,
 * Backspace and typed text go to the view model, and each NameBoxEdit that comes back is applied
 * as text plus selection. Enter runs Commit; Escape or a click outside runs Cancel; both go
 * through Close, which stops the watch and gives focus back, and focus moving elsewhere also
 * cancels. Two flags drop the character and the autorepeat of the key that opened the box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelsaRel.App.ViewModels;

namespace SelsaRel.App.Controls;

/// <summary>
/// One line editor for the carried document's name.
///
/// Everything a TextBox is already good at is left to it:
/// selection, clipboard, undo, the context menu and mouse placement.
/// Tab, Backspace and typed text are passed to the model, whose edit
/// is applied as text and selection in one step; Enter commits and
/// Escape cancels.
/// </summary>
public sealed class DocumentNameBox : TextBox
{
    private IInputElement _returnFocus;
    private Window _returnWindow;
    private Window _watchedWindow;
    /// <summary>
    /// Set by Open, this drops the next text input unless a fresh press has come first; a fresh
    /// press or the ContextIdle callback in Open clears it.
    /// </summary>
    private bool _swallowOpeningCharacter;
    /// <summary>
    /// Stays false after Open until a non-repeat key or a left click arrives; while it is false,
    /// autorepeat keys are swallowed.
    /// </summary>
    private bool _freshKeySinceOpen;
    /// <summary>
    /// True during Close, so the focus loss that Close causes does not also run Cancel from
    /// OnLostKeyboardFocus.
    /// </summary>
    private bool _closing;

    public DocumentNameBox()
    {
        // Tab navigation never reaches the box, so it takes focus only through Open or a click.
        IsTabStop = false;
        AcceptsReturn = false;
        AcceptsTab = false;
    }

    public DocumentNameBoxViewModel Model { get; set; }

    /// <summary>Run when the name is committed (Enter).</summary>
    public Action Commit { get; set; }

    /// <summary>Run when the edit is cancelled (Escape, a click outside
    /// the field, or the field losing focus).</summary>
    public Action Cancel { get; set; }

    /// <summary>
    /// Gives the field keyboard focus with the whole name selected,
    /// remembering where focus came from. Returns whether focus
    /// landed.
    /// </summary>
    public bool Open()
    {
        var window = Window.GetWindow(this);
        if (window is null || !IsVisible) return false;
        // The return target is recorded only when focus comes from outside the box, so a second
        // Open during an edit keeps the first target.
        if (!IsKeyboardFocusWithin)
        {
            _returnFocus = Keyboard.FocusedElement;
            // When the focused element is not a DependencyObject, including no focus at all, the
            // active application window is remembered instead.
            _returnWindow = _returnFocus is DependencyObject origin
                ? Window.GetWindow(origin)
                : Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        }
        _swallowOpeningCharacter = true;
        _freshKeySinceOpen = false;
        if (!window.IsActive) window.Activate();
        // Returns true only if both Focus and Keyboard.Focus land on this box.
        var focused = Focus() && ReferenceEquals(Keyboard.Focus(this), this);
        SelectAll();
        WatchClicksOutside(window);

        // Once the input queued behind the opening command is done,
        // the swallow is dropped.
        Dispatcher.BeginInvoke(() => _swallowOpeningCharacter = false,
            System.Windows.Threading.DispatcherPriority.ContextIdle);
        return focused;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.IsRepeat && !_freshKeySinceOpen)
        {
            // A held key started before this box: its autorepeat is
            // dropped, so nobody else acts on it either.
            e.Handled = true;
            return;
        }

        if (!e.IsRepeat)
        {
            // A fresh press ends the hold and disarms the opening swallow.
            _freshKeySinceOpen = true;
            _swallowOpeningCharacter = false;
        }

        // Shift is removed, so Shift+Tab and Shift+Backspace count as plain keys; Ctrl+Shift+Tab
        // keeps Control.
        var modifiers = Keyboard.Modifiers & ~ModifierKeys.Shift;

        switch (e.Key)
        {
            case Key.Tab:
                // Alt+Tab passes through; any other Tab is handled so it never moves focus, and
                // with Ctrl it does nothing at all.
                if ((modifiers & ModifierKeys.Alt) == 0)
                {
                    e.Handled = true;
                    if (modifiers != ModifierKeys.None) return;
                    if (Model?.Tab(Text, SelectionStart, SelectionLength) is { } tabbed)
                        Apply(tabbed);
                    return;
                }
                break;
            case Key.Back:
                // Backspace is handled only when the model returns an edit; otherwise the TextBox
                // deletes as usual.
                if (modifiers == ModifierKeys.None &&
                    Model?.Backspace() is { } removed)
                {
                    e.Handled = true;
                    Apply(removed);
                    return;
                }
                break;
            case Key.Home:
            case Key.End:
            case Key.Left:
            case Key.Right:
            case Key.Up:
            case Key.Down:
            case Key.Delete:
                // Caret moves and deletions touch the model.
                Model?.Touch();
                break;
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        var previous = Text;
        base.OnTextInput(e);
        // Comparing against the text before base handling means input that changed nothing never
        // reaches the model.
        if (Model is not { IsOpen: true } || Text.Equals(previous, StringComparison.Ordinal))
            return;
        if (Model.Typed(Text, CaretIndex, SelectionLength) is { } typed)
            Apply(typed);
    }

    private void Apply(NameBoxEdit edit)
    {
        if (!Text.Equals(edit.Text, StringComparison.Ordinal)) Text = edit.Text;
        // The selection is clamped to the applied text: with text "abc", start 5 and length 2
        // become start 3 and length 0.
        var start = Math.Min(edit.SelectionStart, Text.Length);
        Select(start, Math.Min(edit.SelectionLength, Text.Length - start));
    }

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        // Only the first character after Open is dropped, and only if no fresh key press came
        // before it.
        if (_swallowOpeningCharacter && !_freshKeySinceOpen)
        {
            _swallowOpeningCharacter = false;
            e.Handled = true;
            return;
        }
        base.OnPreviewTextInput(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Commits the name.
                e.Handled = true;
                Close(Commit);
                break;
            case Key.Escape:
                // Cancels the edit.
                e.Handled = true;
                Close(Cancel);
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    /// <summary>
    /// A click counts as a fresh press, so the opening swallow no
    /// longer applies, and it touches the model.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _freshKeySinceOpen = true;
        Model?.Touch();
        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // Cancel is skipped during Close, when focus goes nowhere (NewFocus is null), when
        // focus stays on this box, and when it moves into this box's own context menu.
        if (_closing || e.NewFocus is null || ReferenceEquals(e.NewFocus, this) ||
            IsInOwnContextMenu(e.NewFocus)) return;
        WatchClicksOutside(null);
        _returnFocus = null;
        _returnWindow = null;
        Cancel?.Invoke();
    }

    private bool IsInOwnContextMenu(IInputElement element)
    {
        for (var node = element as DependencyObject; node is not null;
             node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            if (node is ContextMenu menu) return ReferenceEquals(menu.PlacementTarget, this);
        return false;
    }

    /// <summary>
    /// Watches the window for a click outside of the field, which
    /// cancels the edit.
    /// </summary>
    private void WatchClicksOutside(Window window)
    {
        // The watch attaches at most one handler: it unhooks the old window before hooking the new
        // one, and a repeat call for the same window does nothing.
        if (ReferenceEquals(window, _watchedWindow)) return;
        if (_watchedWindow is not null)
            _watchedWindow.PreviewMouseDown -= OnWindowPreviewMouseDown;
        _watchedWindow = window;
        if (window is not null)
            window.PreviewMouseDown += OnWindowPreviewMouseDown;
    }

    private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press over the box itself keeps the edit going.
        if (IsMouseOver) return;
        Close(Cancel);
    }

    /// <summary>
    /// Runs the outcome and puts the keyboard back where the
    /// field found it.
    /// </summary>
    private void Close(Action then)
    {
        _closing = true;
        try
        {
            WatchClicksOutside(null);
            // The outcome runs before focus moves, while the box still holds the keyboard.
            then?.Invoke();
            GiveFocusBack();
        }
        finally
        {
            _closing = false;
        }
    }

    private void GiveFocusBack()
    {
        var returnTarget = _returnFocus as UIElement;
        // Prefer the window recorded when the field opened.
        var returnWindow = _returnWindow ??
            (returnTarget is null ? null : Window.GetWindow(returnTarget));
        // These are cleared before any focusing so that a later Close cannot reuse them.
        _returnFocus = null;
        _returnWindow = null;

        var editWindow = Window.GetWindow(this);
        if (editWindow is not null)
            FocusManager.SetFocusedElement(editWindow, null);
        if (returnWindow is not null && !ReferenceEquals(returnWindow, editWindow) &&
            returnWindow.IsVisible)
            returnWindow.Activate();
        // A remembered target still reachable takes back the keyboard.
        if (returnTarget is not null && returnTarget.IsVisible &&
            returnTarget.Focusable && !ReferenceEquals(returnTarget, returnWindow))
            Keyboard.Focus(returnTarget);
        if (IsKeyboardFocusWithin)
        {
            // Focus still inside the box goes to the window instead.
            var anchor = returnWindow ?? editWindow;
            if (anchor is not null) Keyboard.Focus(anchor);
        }
        // As a last resort, focus is cleared so the box never keeps the keyboard after it closes.
        if (IsKeyboardFocusWithin)
            Keyboard.ClearFocus();
    }
};
