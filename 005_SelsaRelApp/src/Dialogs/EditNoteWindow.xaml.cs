/*
 * Edits one page's note in a modal dialog. The constructor fills the box and label. Save, Remove
 * note and Ctrl+Enter all end in Accept, which stores Note and sets DialogResult to close the
 * dialog.
 */
using System.Windows;
using System.Windows.Input;

namespace SelsaRel.App.Dialogs;

public partial class EditNoteWindow : Window
{
    /// <summary>
    /// True when the dialog opened with a non-blank note, so Remove note stays usable even after
    /// the box is emptied.
    /// </summary>
    private readonly bool _hadNote;

    public EditNoteWindow(string currentNote, int pageNumber)
    {
        InitializeComponent();
        Title = $"Page note · page {pageNumber:N0}";
        NoteLabel.Content = $"_Note for page {pageNumber:N0}";
        _hadNote = !string.IsNullOrWhiteSpace(currentNote);
        NoteInput.Text = currentNote ?? "";
        UpdateClearButton();
        DialogHost.FocusOnLoad(this, NoteInput);
    }

    /// <summary>Resulting note; an empty string means "remove the note".</summary>
    public string Note { get; private set; } = "";

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The box takes Enter as a newline, so Ctrl+Enter is the keyboard way to save; other
        // modifier combinations fall through.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            Accept(NoteInput.Text);
        }
    }

    private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateClearButton();

    private void UpdateClearButton() => ClearButton.IsEnabled = _hadNote || NoteInput.Text.Length > 0;

    private void OnSave(object sender, RoutedEventArgs e) => Accept(NoteInput.Text);

    private void OnClear(object sender, RoutedEventArgs e) => Accept("");

    private void Accept(string note)
    {
        Note = note;
        DialogResult = true;
    }
}
