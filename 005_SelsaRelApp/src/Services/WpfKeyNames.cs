/*
 * Maps WPF Key values to the name strings KeyChord uses, from a table built once from the enum's
 * names. RealKey recovers the key behind Alt, IME or dead-key reports. ChordOf pairs the mapped
 * name with the modifiers held at the time of the call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Services;

/// <summary>
/// Translates WPF keys into the names the core's shortcuts use.
/// </summary>
public static class WpfKeyNames
{
    /// <summary>
    /// One name per distinct key value.
    /// </summary>
    public static IReadOnlyCollection<string> All => Names.Values;

    /// <summary>
    /// A Key value with no enum name falls back to its ToString text.
    /// </summary>
    public static string Of(Key key) =>
        Names.TryGetValue(key, out var name) ? name : key.ToString();

    /// <summary>
    /// The key that was actually pressed. A key pressed with Alt held comes to
    /// WPF as a system key, and IME and dead-key input are reported the same
    /// way, so the underlying key is taken from the event instead.
    /// </summary>
    public static Key RealKey(KeyEventArgs e) => e.Key switch
    {
        Key.System => e.SystemKey,
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.DeadCharProcessed => e.DeadCharProcessedKey,
        _ => e.Key,
    };

    public static bool IsModifierOrNone(Key key) =>
        key is Key.None or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin;

    /// <summary>
    /// The chord a key press describes, in the core's own terms so that a
    /// shortcut formed here parses on the other side unchanged.
    /// </summary>
    public static KeyChord ChordOf(Key key) =>
        KeyChord.Of(Of(key), (KeyModifiers)Keyboard.Modifiers);

    /// <summary>
    /// Several Key names share one numeric value. Grouping by parsed value, then taking the
    /// ordinally first distinct KeyChord name, makes the choice for each value fixed whatever the
    /// declaration order.
    /// </summary>
    private static Dictionary<Key, string> Build() =>
        Enum.GetNames<Key>()
            .GroupBy(Enum.Parse<Key>)
            .ToDictionary(
                group => group.Key,
                group => group.Select(n => KeyChord.Of(n, KeyModifiers.None).Key).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).First(),
                EqualityComparer<Key>.Default);

    private static readonly Dictionary<Key, string> Names = Build();
}
