namespace SelsaRel.Core.Commands;

/// <summary>The hand a key or chord falls under on the keyboard sheet.</summary>
public enum KeyHand
{
    Anywhere = 0,
    Left,
    Right,
}
