/*
 * Records one key chord for a command. Every key-down is intercepted: modifier-only presses just
 * refresh the live text, Esc and Backspace cancel or remove, and any other first press becomes a
 * KeyChord checked by ShortcutRules. Modifiers already held when the dialog opened are kept in
 * _heldSinceOpen and subtracted until released, so they never enter a chord. The dialog closes
 * through DialogResult: false to cancel, true with Chord set for a new key, or true with Chord
 * null for removal.
 */
using System.Windows;
using System.Windows.Input;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Dialogs;

/// <summary>The press-a-key dialog for changing a command's shortcut.</summary>
public partial class ShortcutCaptureWindow
{
    /// <summary>
    /// Only shrinks after construction, as held keys are released, so a modifier let go and pressed
    /// again counts normally.
    /// </summary>
    private ModifierKeys _heldSinceOpen;

	public ShortcutCaptureWindow(string commandName, bool secondKey, string? current, string? next = null)
	{
		InitializeComponent();
		// The launch click came from a button press. Its own Alt marks the
		// opener, not a modifier being asked for, so it is never counted.
		_heldSinceOpen = Keyboard.Modifiers;

		// next appears only in the hint text as the key that takes over after removal; current
		// fills only CurrentText.
		if (secondKey)
		{
			Title = "Change second key";
			PromptText.Text = "Press the second key for " + commandName + ".";
			HintLine.Text = next is null ? "Esc cancels, Backspace removes the second key." : "Esc cancels, Backspace removes the second key (" + next + " becomes the second key).";
			RemoveButton.Content = "Remove second key";
			CurrentText.Text = current is null ? "No second key now." : "Second key now: " + current;
		}
		else
		{
			PromptText.Text = "Press the new shortcut for " + commandName + ".";
			// Without next, HintLine and RemoveButton keep the text set in the XAML.
			if (next is not null)
			{
				HintLine.Text = "Esc cancels, Backspace removes the key (" + next + " becomes the key).";
				RemoveButton.Content = "Remove key";
			}
			CurrentText.Text = current is null ? "No shortcut now." : "Now: " + current;
		}

		PreviewKeyDown += OnPreviewKeyDown;
		// Key-ups are swallowed too and refresh the held-modifier text, so releasing Ctrl updates
		// the display.
		PreviewKeyUp += (_, e) => { e.Handled = true; ShowHeldModifiers(); };
		Loaded += (_, _) => Keyboard.Focus(this);
		// Menu pops return keyboard focus to the parent window when this dialog
		// owns it. Settle it back here so the key press isn't lost on first try.
		Activated += (_, _) => Keyboard.Focus(this);
	}

    /// <summary>The captured chord, or null if the user asked to remove it.</summary>
    public KeyChord? Chord { get; private set; }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled before anything else, so no press reaches the buttons or other key
        // handling in the window.
        e.Handled = true;
        var key = SelsaRel.App.Services.WpfKeyNames.RealKey(e);
        if (SelsaRel.App.Services.WpfKeyNames.IsModifierOrNone(key)) { ShowHeldModifiers(); return; }
        // Auto-repeat from a held key is ignored; only the first press is judged.
        if (e.IsRepeat) return;

        var mods = CountedModifiers();
        bool bare = mods == 0;

        // Esc and Backspace act only when no counted modifier is held, so Ctrl+Esc or
        // Shift+Backspace fall through and are judged like any other chord.
        if (key == Key.Escape && bare) { DialogResult = false; return; }
        if (key == Key.Back && bare) { Remove(); return; }

        var chord = KeyChord.Of(SelsaRel.App.Services.WpfKeyNames.Of(key), (KeyModifiers)mods);

        // A non-null reason keeps the dialog open, shows the rejected chord and the reason, and
        // waits for another press.
        var why = ShortcutRules.WhyNot(chord);
        if (why is not null)
        {
            PressedText.Text = chord.ToDisplayString();
            ErrorLine.Text = why + " Press another key.";
            ErrorLine.Visibility = Visibility.Visible;
            return;
        }

        Chord = chord;
        DialogResult = true;
    }

    // Held modifiers that were already down when the dialog opened don't count.
    // The launch click's Alt otherwise deadlocks the dialog on "Alt+…" with no
    // key press in which to gain focus and escape.
    private ModifierKeys CountedModifiers()
    {
        // The mask loses every bit that is no longer down. For example, with Alt held at open and
        // later released, the mask clears Alt, so a following Alt+F counts Alt.
        _heldSinceOpen &= Keyboard.Modifiers;
        return Keyboard.Modifiers & ~_heldSinceOpen;
    }

    // Live feedback while modifiers are held, so a stuck key reads as its own
    // state instead of a frozen dialog. Leaves an error in view untouched
    // when no modifier is held.
    private void ShowHeldModifiers()
    {
        // Lists held modifiers in fixed Ctrl, Alt, Shift, Win order, so Shift and Ctrl held
        // together show "Ctrl+Shift+…".
        var mods = (KeyModifiers)CountedModifiers();
        if (mods == 0) { if (ErrorLine.Visibility != Visibility.Visible) PressedText.Text = "Press a key…"; return; }
        var parts = new List<string>(4);
        if (mods.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (mods.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (mods.HasFlag(KeyModifiers.Windows)) parts.Add("Win");
        PressedText.Text = string.Join("+", parts) + "+…";
    }

    /// <summary>
    /// Removal closes with a true result and a null Chord, which is how it differs from cancelling,
    /// whose result is false.
    /// </summary>
    private void Remove() { Chord = null; DialogResult = true; }
    private void OnRemove(object sender, System.Windows.RoutedEventArgs e) => Remove();
    private void OnCancel(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
