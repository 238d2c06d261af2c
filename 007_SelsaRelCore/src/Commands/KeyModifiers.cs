namespace SelsaRel.Core.Commands;

/// <summary>The modifier keys held with a chord's key; the values match WPF's <c>ModifierKeys</c>.</summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8,
}
