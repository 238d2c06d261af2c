/*
 * Pairs a value with its button label and optional hint; ToString returns Label, so it displays by
 * label.
 */
namespace SelsaRel.App.Dialogs;

/// <summary>
/// One choice in a <see cref="MessageWindow"/>: the value handed back when it's picked, the button's label, and an optional
/// hint line. Shown by its label.
/// </summary>
public sealed record Choice<T>(T Value, string Label, string Hint = "")
{
    public override string ToString() => Label;
}
