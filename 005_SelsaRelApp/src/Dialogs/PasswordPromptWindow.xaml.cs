/*
 * Asks for a protected file's password, with different wording after a failed attempt. OK stays
 * disabled while the box is empty, and the caller reads Password after the dialog returns.
 */
using System.Windows;

namespace SelsaRel.App.Dialogs;

public partial class PasswordPromptWindow : Window
{
    public PasswordPromptWindow(string fileName, bool previousAttemptFailed = false)
    {
        InitializeComponent();
        PromptText.Text = previousAttemptFailed
            ? "The password for “" + fileName + "” is incorrect. Enter it again to open the file."
            : "“" + fileName + "” is password protected. Enter its password to open it.";
        DialogHost.FocusOnLoad(this, PasswordInput);
    }

    /// <summary>The entered password.</summary>
    public string Password => PasswordInput.Password;

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        OkButton.IsEnabled = PasswordInput.Password.Length > 0;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // When the window was opened with ShowDialog, setting DialogResult closes it and makes
        // ShowDialog return true.
        DialogResult = true;
    }
}
