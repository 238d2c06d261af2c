namespace SelsaRel.App.ViewModels;

/// <summary>
/// The name box's edit state: the text and the caret with its selection.
/// </summary>
public readonly record struct NameBoxEdit(string Text, int SelectionStart, int SelectionLength);
