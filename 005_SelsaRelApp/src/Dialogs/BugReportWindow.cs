/*
 * Runs the Report-a-bug dialog's code-behind. The window takes a BugReportViewModel as its
 * DataContext, which holds all the form state, and a BugReportService for writing files. Send,
 * from the button or Ctrl+Enter through SendCommand, checks the view model and awaits SendAsync.
 * The token for that send lives in _sending, so closing the window cancels it. A successful send
 * moves focus to Close; a failed one goes to ReportFailure, which saves the report text, sets
 * ErrorText and offers helpdesk and file choices in a message box. Save diagnostics asks for a zip
 * path, writes the archive through the service and reports I/O failures in an alert.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>The Report-a-bug dialog: a title, what happened, the steps, and (optionally) a reply address. "Send" opens a ticket on the helpdesk along
/// with the diagnostics summary; "Save diagnostics…" is there for sending it some other way.</summary>
public partial class BugReportWindow : Window
{
    /// <summary>Shortcut for sending, since the buttons are irrelevant while a text box has the keyboard.</summary>
    public static readonly RoutedCommand SendCommand = new("SendCommand", typeof(BugReportWindow));

    private readonly BugReportService _reports;
    /// <summary>
    /// Non-null only while OnSend is awaiting SendAsync; OnClosing cancels through it, and OnSend
    /// resets it to null in its finally.
    /// </summary>
    private CancellationTokenSource? _sending;

    public BugReportWindow(BugReportViewModel viewModel, BugReportService reports)
    {
        InitializeComponent();

        // Set before DataContext so that the bindings and the handlers see the same instance that
        // callers read after the dialog closes.
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));

        DataContext = viewModel;

        // The diagnostics and the two boxes are taller than the working area on some laptops, so the window stops being bigger than the screen
        // and centred in the owner's frame can't run off its edges.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 32);

        // Hooked here so that closing by any route (Cancel/Close button, title bar, owner) cancels
        // a send in progress.
        Closing += OnClosing;
        DialogHost.FocusOnLoad(this, TitleInput);
    }

    /// <summary>The dialog's one-way state and commands; read it to know what happened after it closes.</summary>
    public BugReportViewModel ViewModel { get; }

#pragma warning disable CA1822

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling an in-flight send means the submit stops where it is. Closes that "succeed" (Close after success is exactly that) don't trip
        // this, because the send has already finished by the time the window is gone.
        _sending?.Cancel();
    }

    /// <summary>Ctrl+Enter sends (handed the command so the command bar's button can't miss it).</summary>
    private void OnSendCommand(object sender, ExecutedRoutedEventArgs e)
    {
        // The KeyBinding has no CanExecute, so Ctrl+Enter arrives even while the Send button is
        // disabled; OnSend's own CanSend check is what stops it.
        OnSend(sender, e);
    }

    /// <summary>Sends the ticket to the helpdesk and reports how it went. The send can take several seconds and waits for the network — the button
    /// goes idle for the duration (BugReportViewModel.SendAsync). Reaching the helpdesk isn't guaranteed, so a failure keeps the form intact and
    /// saves the report text too.</summary>
    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // What happened and Steps bind with TextBox's default LostFocus trigger, so a box that
        // still has focus may not have pushed its text to the view model yet; this runs before
        // CanSend and the draft are read.
        DialogHost.CommitFocusedTextBox();

        // Blocked sends give no message: a blank title moves the caret to it, while a bad address
        // is already explained by EmailProblem under its box, and busy or sent states need
        // nothing.
        if (!ViewModel.CanSend)
        {
            if (string.IsNullOrWhiteSpace(ViewModel.ReportTitle))
            {
                TitleInput.Focus();
            }

            return;
        }

        BugReportOutcome? outcome;

        // The using disposes the source when OnSend returns, which is after the finally has
        // cleared _sending, so OnClosing never sees a disposed source.
        using var sending = _sending = new CancellationTokenSource();

        // SendAsync returns failures as outcomes and turns cancellation into null; anything else
        // it throws lands here and becomes a failed outcome carrying the exception message.
        try { outcome = await ViewModel.SendAsync(sending.Token); }
        catch (Exception ex)
        {
            AppLog.Error("Sending the bug report failed", ex);
            outcome = new BugReportOutcome(false, problem: ex.Message);
        }
        finally { _sending = null; }

        // The owner may have closed while we were sending (closing cancels, but a finished send still reports back).
        if (outcome is null || !IsLoaded)
        {
            return;
        }

        if (outcome.Sent)
        {
            // The form is disabled now that the report is out; Close is the one button left, so move the keyboard focus to it.
            FocusCloseSoon();
        }
        else
        {
            // An outcome with no Problem reads as "Not sent: it wasn't accepted." in the form.
            ReportFailure(outcome.Problem ?? "it wasn't accepted");
        }
    }

    /// <summary>Tells the user the ticket wasn't sent, and keeps what they wrote: saved as a text file next to the logs (best effort — the form keeps
    /// the text anyway), with the helpdesk link for filing it by hand.</summary>
    private void ReportFailure(string problem)
    {
        string? savedPath = null;

        try
        {
            // Diagnostics go into the saved text only when the checkbox is on, matching what
            // SendAsync would have attached.
            savedPath = _reports.SaveReportText(ViewModel.ToDraft(), ViewModel.IncludeDiagnostics ? ViewModel.Diagnostics : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors are absorbed; savedPath stays null, which selects the
            // "couldn't be saved" wording and the shorter button set below.
            AppLog.Error("Saving the unsent bug report failed", ex);
        }

        // This stays in the form after the message box closes, so the user still sees where the
        // text went.
        ViewModel.ErrorText = "Not sent: " + problem + "." + (savedPath is null ? " The report couldn't be saved either; copy it from the form." : " Saved to " + savedPath + ".");

        // Buttons: helpdesk (the way out), show file (only if saved), close. "Keep the form open" is exactly what Close leaves you with.
        var body = "The report couldn't be sent: " + problem + ".\n\n" + (savedPath is null
            ? "It couldn't be saved to a file either. Your text is still in the form."
            : "It was saved to\n" + savedPath + "\n\nFile it at the helpdesk (" + SupportLinks.Support.Host + ") by pasting it into a new ticket, or send it again later.");

        // Close is always last and is the cancel default. Saved: index 0 helpdesk, 1 Show file, 2
        // Close. Not saved: index 1 is Close, which is why case 1 below also requires savedPath.
        var buttons = savedPath is null
            ? new[] { "Open _helpdesk", "Close" }
            : new[] { "Open _helpdesk", "Show _file", "Close" };

        var message = new MessageWindow("Report not sent", body, MessageKind.Warning, buttons, defaultAccept: 0, defaultCancel: buttons.Length - 1);
        // The result is discarded; the choice is read from message.ChoiceIndex after the modal
        // returns.
        _ = DialogHost.ShowModal(message, this);

        switch (message.ChoiceIndex)
        {
            case 0:
                // If the link cannot be opened, the address is shown instead, so the user can
                // still reach the helpdesk.
                if (!SupportLinks.Open(SupportLinks.Support))
                {
                    DialogHost.Alert(this, "Open helpdesk", "The helpdesk is at " + SupportLinks.Support.AbsoluteUri, MessageKind.Info);
                }

                break;

            case 1 when savedPath is not null:
                SupportLinks.ShowFileInFolder(savedPath);
                break;
        }
    }

    private void OnSaveDiagnostics(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save diagnostics",
            Filter = "Zip archive (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = BugReportService.SuggestedZipName,
        };

        // False means no path was chosen; nothing is written.
        if (!DialogHost.ShowCommon(dialog, this))
        {
            return;
        }

        try
        {
            // Always saves the whole diagnostics snapshot, whatever Include diagnostics is set to.
            _reports.SaveDiagnosticsZip(dialog.FileName, ViewModel.Diagnostics);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            AppLog.Error("Saving the diagnostics failed", ex);
            DialogHost.Alert(this, "Save diagnostics", "The diagnostics couldn't be saved: " + ex.Message, MessageKind.Warning);
            return;
        }

        // Both defaults are index 1 (Close), so opening the folder only happens when Show file is
        // picked explicitly.
        var saved = new MessageWindow(
            "Diagnostics saved",
            "Saved to\n" + dialog.FileName + "\n\nIt holds the logs of the last 7 days, the worker failure log, your settings without recent projects or folders, and the diagnostics summary. Send it to support if they ask.",
            MessageKind.Info,
            new[] { "Show _file", "Close" },
            defaultAccept: 1,
            defaultCancel: 1);
        _ = DialogHost.ShowModal(saved, this);

        if (saved.ChoiceIndex == 0)
        {
            SupportLinks.ShowFileInFolder(dialog.FileName);
        }
    }

    /// <summary>Moves keyboard focus to the Close button, which is all that is left to do once the report is out.</summary>
    private void FocusCloseSoon()
    {
        // After this turn of the dispatcher: focusing while Send still holds the focus inside it is fine, but waiting lets the IsEnabled flip from
        // finishing the submit take effect before the focus has somewhere to go.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => CloseButton.Focus()));
    }

#pragma warning restore CA1822
}
