namespace SelsaRel.Core.Commands;

/// <summary>
/// A binding that a <see cref="KeyboardSheet"/> lists without drawing a cap for it.
/// </summary>
/// <param name="Chord">The key combination.</param>
/// <param name="Command">The command it is bound to.</param>
public sealed record BoundChord(KeyChord Chord, CommandId Command);
