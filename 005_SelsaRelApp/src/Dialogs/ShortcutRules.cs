/*
 * The chords a command can't be given, because Windows or the keyboard's own handling takes them
 * before the app sees them: anything with the Windows key, Alt+F4, and Tab and Shift+Tab, which
 * move the keyboard focus.
 */
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Dialogs;

/// <summary>Which key chords can be assigned to a command.</summary>
public static class ShortcutRules
{
    /// <summary>Why <paramref name="chord"/> can't be a shortcut, as a sentence; null when it can.</summary>
    public static string? WhyNot(KeyChord chord)
    {
        if (chord.Modifiers.HasFlag(KeyModifiers.Windows))
            return "Shortcuts with the Windows key belong to Windows.";
        if (chord.Key == "F4" && chord.Modifiers == KeyModifiers.Alt)
            return "Alt+F4 closes the window.";
        if (chord.Key == "Tab" && (chord.Modifiers & ~KeyModifiers.Shift) == KeyModifiers.None)
            return "Tab and Shift+Tab move between the controls.";
        return null;
    }
}
