namespace SelsaRel.App.Services;

/// <summary>
/// What the editor's inline selector set becomes: one text run whose formatting
/// is independent of every other run.
/// </summary>
public sealed record NoteInline(string Text, bool Bold = false, bool Italic = false, bool Code = false);
