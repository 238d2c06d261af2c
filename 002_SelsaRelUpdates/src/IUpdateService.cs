/*
 * Declares the update service the UI binds to: state, offer, progress and last error are read-only
 * and announced through property-change notification, and intents come in as methods. A restart
 * goes in steps: GetRestartBlock tells whether queued work would be cut off,
 * ScheduleRestartToApply arms the apply, and later ApplyOnExitIfReady carries it out at exit or
 * CancelRestartRequest disarms it. Notices are raised as events and marked shown by the caller;
 * manual checks bypass the auto-check switch and policy, automatic ones obey both.
 */
namespace SelsaRel.Updates;

/// <summary>
/// The update lifecycle as something the UI reacts to: state out,
/// intent in. Owns the timers and the lifecycle notifications; the
/// provider's own signalling stays below the engine interface. Restart policy - whether to
/// immediately apply, ask the user first, or require confirmation - is
/// the caller's logic.
/// </summary>
public interface IUpdateService : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// One of the UpdateState values; the interface inherits INotifyPropertyChanged for announcing
    /// changes.
    /// </summary>
    UpdateState State { get; }
    /// <summary>
    /// Read together with State to tell why it is Unsupported, from no install to policy or an
    /// unwritable folder.
    /// </summary>
    UpdateUnsupportedReason UnsupportedReason { get; }

    /// <summary>Null when there's nothing to offer: no feed, no check yet, or the app is current.</summary>
    UpdateOffer? Offer { get; }

    /// <summary>0–100 while Downloading; 0 otherwise.</summary>
    int DownloadPercent { get; }

    /// <summary>Normalized four-segment version, e.g. "4.3.1.0".</summary>
    string CurrentVersion { get; }

    /// <summary>
    /// The user's on/off for timed checks.
    /// Manual checks always run regardless.
    /// </summary>
    bool AutoCheckEnabled { get; set; }

    /// <summary>The last check or lifecycle failure, for the error state; empty when there isn't one to show.</summary>
    string LastError { get; }

    /// <summary>Raised at the points that used to be toasts; the app decides how to show them.</summary>
    event EventHandler<UpdateNotice>? Notice;

    /// <param name="canCheckNow">Called before each automatic check; false skips it. Manual checks always run.</param>
    void StartAutomaticChecks(Func<bool> canCheckNow);

    /// <summary>
    /// Runs a check now. Manual checks ignore enablement and UpdatesDisabled
    /// (you asked); automatic ones respect both. Cancellation
    /// leaves the service where it was: nothing is marked reachable, failed or showed.
    /// </summary>
    Task<UpdateCheckOutcome> CheckNowAsync(bool manual, CancellationToken cancellationToken = default);

    /// <summary>Downloads the pending offer. False if there's nothing to download or it failed. Cancellation is acceptance that SelsaRel stays on the current version for now.</summary>
    Task<bool> DownloadAsync(CancellationToken cancellationToken = default);

    /// <summary>Cancels an in-flight download. No-op otherwise; nothing is notified or marked failed.</summary>
    void CancelDownload();

    /// <summary>
    /// Whether applying an update would need to cancel pending FolderScan work.
    /// Reading the queue is the caller's business: the service stays free of anything that might be
    /// executing, so this must not start work that isn't already underway.
    /// </summary>
    RestartBlock? GetRestartBlock();

    /// <summary>
    /// Arranges for the staged update to be applied after exit, restarting the app with
    /// <paramref name="restartArguments"/>. False when that can't be arranged.
    /// </summary>
    bool ScheduleRestartToApply(IReadOnlyList<string> restartArguments);

    /// <summary>Lets the caller mark that an update notice was shown for this update.</summary>
    void MarkNoticeShown(UpdateNotice notice);

    /// <summary>
    /// Drops a pending <see cref="ScheduleRestartToApply"/> without
    /// applying: the caller decided not to restart right now, so the deferred apply must not run on a
    /// later process exit.
    /// </summary>
    void CancelRestartRequest();

    /// <summary>
    /// Applies the update in the background once the process has exited.
    /// No-op unless <see cref="ScheduleRestartToApply"/> ran.
    /// </summary>
    void ApplyOnExitIfReady();
}
