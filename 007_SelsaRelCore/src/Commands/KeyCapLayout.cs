namespace SelsaRel.Core.Commands;

/// <summary>
/// One keycap of a hand-pad: its key name, the <see cref="Legend"/> printed on it, its
/// grid position and width (the unit being one cap), and whether it is a modifier.
/// All plain data.
/// </summary>
/// <param name="Key">The key name, e.g. <c>"Tab"</c>.</param>
/// <param name="Legend">The cap legend, e.g. <c>"Tab"</c>.</param>
/// <param name="X">Column on the section grid.</param>
/// <param name="Y">Row on the section grid.</param>
/// <param name="Width">Width in cap units.</param>
/// <param name="IsModifier">Whether the key is a modifier.</param>
public sealed record KeyCapLayout(
    string Key,
    string Legend,
    double X,
    double Y,
    double Width = 1,
    bool IsModifier = false);
