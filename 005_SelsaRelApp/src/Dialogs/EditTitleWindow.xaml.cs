/*
 * Edits a document's title in a modal dialog. Save (or Enter, since it is the default button) and
 * Clear title both go through Accept, which trims the text into DocumentTitle and closes the
 * dialog.
 */
using System.Windows;

namespace SelsaRel.App.Dialogs;

public partial class EditTitleWindow : Window
{
    private readonly bool _hadTitle;

    /// <param name="documentLabel">e.g. "Form 2" — the tab's own name.</param>
    public EditTitleWindow(string currentTitle, string documentLabel)
    {
        InitializeComponent();
        Title = "Document title · " + documentLabel;
        // Underscores in the label are doubled so the Label shows them literally and only the
        // leading _T acts as access key, e.g. "Form_2" becomes "_Title of Form__2".
        TitleLabel.Content = "_Title of " + documentLabel.Replace("_", "__", StringComparison.Ordinal);
        _hadTitle = !string.IsNullOrWhiteSpace(currentTitle);
        TitleInput.Text = currentTitle ?? "";
        UpdateClearButton();
        DialogHost.FocusOnLoad(this, TitleInput);
    }

    /// <summary>Resulting title (trimmed); empty means "no explicit title".</summary>
    public string DocumentTitle { get; private set; } = "";

    private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateClearButton();

    private void UpdateClearButton() => ClearButton.IsEnabled = _hadTitle || TitleInput.Text.Length > 0;

    private void OnSave(object sender, RoutedEventArgs e) => Accept(TitleInput.Text);

    private void OnClear(object sender, RoutedEventArgs e) => Accept("");

    private void Accept(string title)
    {
        // Trimming turns a whitespace-only entry into empty, which means no explicit title.
        DocumentTitle = title.Trim();
        DialogResult = true;
    }
}
