namespace SelsaRel.Core.Commands;

/// <summary>
/// What a <see cref="KeyboardLayout"/> keycap currently does — the layout key paired with
/// the command bound to that exact plain key, and all of that command's chords.
/// <see cref="Command"/> is <see cref="CommandId.None"/> for a layout key with no binding.
/// </summary>
/// <param name="Layout">The layout key's legend, position and width.</param>
/// <param name="Command">The command bound to <see cref="Chord"/> exactly,
/// or <see cref="CommandId.None"/> for an idle layout key.</param>
/// <param name="CommandKeys">All chords of <see cref="Command"/>, <see cref="Chord"/>'s
/// included (empty for an idle key).</param>
public sealed record BoundKeyCap(KeyCapLayout Layout, CommandId Command, IReadOnlyList<KeyChord> CommandKeys)
{
    /// <summary>Whether this layout key has a command bound to it.</summary>
    public bool IsBound => Command != CommandId.None;

    /// <summary>The layout key's own plain (unmodified) chord.</summary>
    public KeyChord Chord => new(Layout.Key, KeyModifiers.None);

    /// <summary>
    /// The command's other chords — <see cref="CommandKeys"/> minus <see cref="Chord"/>,
    /// in <see cref="CommandKeys"/>' own order; empty for a single-chord command.
    /// </summary>
    public IReadOnlyList<KeyChord> OtherKeys => CommandKeys.Where(k => k != Chord).ToList();
}
