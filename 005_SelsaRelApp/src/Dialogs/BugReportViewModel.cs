/*
 * Holds the Report-a-bug form's state for BugReportWindow. Generated observable properties raise
 * change events for the values that depend on them, CanSend, EmailProblem and CloseText, so the
 * bindings for Send's IsEnabled, the address hint and the Close label stay current. SendAsync is
 * the only path to the service: it clears the old messages, sets IsBusy for the duration and, on
 * success, sets IsSent and SuccessText. On failure it returns the outcome and leaves ErrorText for
 * the window to fill in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>The Report-a-bug dialog's state: posts a report (the three boxes, an optional reply address, and the diagnostics summary)
/// to the helpdesk (BugReportService).</summary>
public sealed partial class BugReportViewModel : ObservableObject
{
    private readonly BugReportService _reports;

    /// <summary>
    /// Every string property starts empty rather than null, because CanSend, ToDraft and the
    /// empty-string DataTriggers that hide the message lines all rely on that.
    /// </summary>
    public BugReportViewModel(BugReportService reports, DiagnosticsInfo diagnostics)
    {
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        Diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));

        // Computed once from the snapshot, so the box never changes while the dialog is open;
        // TrimEnd drops trailing blank lines.
        DiagnosticsText = diagnostics.ToText().TrimEnd();
        ReportTitle = "";
        WhatHappened = "";
        Steps = "";
        ReplyEmail = "";
        ErrorText = "";
        SuccessText = "";
        IncludeDiagnostics = true;
    }

    /// <summary>The diagnostics snapshot taken when the window opens; attached to the ticket when IncludeDiagnostics is on.</summary>
    public DiagnosticsInfo Diagnostics { get; }

    /// <summary>The diagnostics summary as shown in the read-only box.</summary>
    public string DiagnosticsText { get; }

    /// <summary>A one-line summary of the report ("Printing fails on a project with labels"). Becomes the ticket's subject.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSend))]
    public partial string ReportTitle { get; set; }

    /// <summary>What happened, what was expected, and anything about the input file.</summary>
    [ObservableProperty]
    public partial string WhatHappened { get; set; }

    /// <summary>How to reproduce it: setup, inputs, button order.</summary>
    [ObservableProperty]
    public partial string Steps { get; set; }

    /// <summary>Where to send the reply; optional, but when filled in it has to look like an address, or Send stays disabled.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSend), nameof(EmailProblem))]
    public partial string ReplyEmail { get; set; }

    /// <summary>Whether the diagnostics summary and the recent logs travel with the report.</summary>
    [ObservableProperty]
    public partial bool IncludeDiagnostics { get; set; }

    /// <summary>True while the ticket is being posted; the Send button is disabled and shows "Sending…" (Close stays usable and cancels the wait).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSend), nameof(IsIdle))]
    public partial bool IsBusy { get; private set; }

    /// <summary>
    /// Raised along with IsBusy through its NotifyPropertyChangedFor.
    /// </summary>
    public bool IsIdle => !IsBusy;

    /// <summary>True once the ticket was posted: the form is done, Send is gone, and Close is the only way forward.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSend), nameof(CloseText))]
    public partial bool IsSent { get; private set; }

    /// <summary>The send error shown in the form; empty when none. Set from the window.</summary>
    [ObservableProperty]
    public partial string ErrorText { get; set; }

    /// <summary>The confirmation shown after a successful send (the ticket number and the reply address, when there is one).</summary>
    [ObservableProperty]
    public partial string SuccessText { get; private set; }

    /// <summary>Cancel before the ticket is out, Close once it is.</summary>
    public string CloseText => IsSent ? "Close" : "Cancel";

    /// <summary>The reason the reply address won't be accepted, shown under the box; empty when it looks usable.</summary>
    public string EmailProblem => HelpdeskTicket.IsPlausibleEmail(ReplyEmail)
        ? ""
        : "That doesn't look like an email address (name@example.com). Leave it empty to send without one.";

    /// <summary>True when Send can do anything: not already sending or sent, the title is filled in, and the reply address looks usable.</summary>
    public bool CanSend => !IsBusy && !IsSent && !string.IsNullOrWhiteSpace(ReportTitle) && HelpdeskTicket.IsPlausibleEmail(ReplyEmail);

    /// <summary>The form as a draft (the caller validates it first).</summary>
    public BugReportDraft ToDraft() => new(
        ReportTitle.Trim(),
        WhatHappened,
        Steps,
        string.IsNullOrWhiteSpace(ReplyEmail) ? null : ReplyEmail.Trim(),
        IncludeDiagnostics);

    /// <summary>Posts the ticket to the helpdesk (with or without the diagnostics summary). Failures (no network, helpdesk down) are returned,
    /// which keeps the dialog open with the error shown.</summary>
    public async Task<BugReportOutcome?> SendAsync(CancellationToken cancellationToken)
    {
        // Checked again because Ctrl+Enter or a direct caller can get here without the button;
        // null tells the window there is nothing to report.
        if (!CanSend)
        {
            return null;
        }

        // Clears the previous attempt's messages, so a retry after a failure does not show a stale
        // error.
        ErrorText = "";
        SuccessText = "";
        // This makes CanSend false, which disables Send and switches its label to "Sending…" until
        // the finally resets it on every path.
        IsBusy = true;

        try
        {
            // ToDraft trims the title and turns a blank reply address into null; diagnostics are
            // attached only when the checkbox is on.
            var outcome = await _reports.SubmitAsync(ToDraft(), IncludeDiagnostics ? Diagnostics : null, cancellationToken);

            if (outcome.Sent)
            {
                // The form's StackPanel disables itself on IsSent, CanSend stays false for good,
                // and CloseText becomes "Close".
                IsSent = true;
                SuccessText = outcome.TicketId is { Length: > 0 } id
                    ? "Sent as helpdesk ticket " + id + "." + (string.IsNullOrWhiteSpace(ReplyEmail) ? "" : " Replies go to " + ReplyEmail.Trim() + ".")
                    : "Sent to the helpdesk.";
            }

            return outcome;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this send's own token is swallowed; an
            // OperationCanceledException from any other source propagates to the window's catch.
            return null;
        }
        finally { IsBusy = false; }
    }
}
