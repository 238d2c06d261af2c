/*
 * Keeps the page header's text-layer reading and the update chip, toast and restart flow in step
 * with the open session and the update service. RefreshTextLayerAsync counts the shown page's
 * text-layer characters and shows a first reading. It then checks the OCR cache on a pool thread
 * and redraws, and after each await it rechecks the cancellation source, session and page before
 * writing. RefreshOcrIndicatorFromBackground redraws a page the header was left waiting on once
 * background OCR reaches Ready or Failed. Update-service events are passed to the dispatcher
 * before they touch bound properties, and Restart to update runs MayRestartToUpdate, an optional
 * discard prompt, then RequestRestartAndClose, which sets _restartingToUpdate and posts Exit.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Updates;

namespace SelsaRel.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reads the shown page's text-layer character count and, when the page would be OCR'd,
    /// whether its recognised text is already in the OCR cache. Each step shows its result on the
    /// page header as long as the page is still the one shown.
    /// </summary>
    private async Task RefreshTextLayerAsync()
    {
        // Returns without a reading when there is no page, the index is out of range or the page's
        // source is unavailable.
        if (_disposed || CurrentReadablePage() is not { } current) return;

        var source = Context.Source(current.SourceId);
        if (source is null) return;

        // The session is captured so that IsStillCurrent can detect, by reference, a project
        // switched while an await was pending.
        var session = Session;
        // The field holds this refresh's source so that CancelTextLayerCount can stop it when the
        // shown page changes.
        var cancellation = _textLayerCount = new CancellationTokenSource();
        try
        {
            try
            {
                int characters = await Pdf.CountTextLayerCharsAsync(current.SourceId, source.Path,
                    current.SourcePageIndex, cancellation.Token);
                // ShowTextLayer returns false unless a cache lookup could change the reading, so
                // most pages stop after this first reading.
                if (!IsStillCurrent(cancellation, session, current) || !ShowTextLayer(current, characters, cached: null))
                    return;

                var request = new OcrPageRequest(current.SourceId, source.Path, current.SourcePageIndex,
                    current.QuarterTurns);
                // Settings and workers are read into locals on the UI thread so the Task.Run
                // lambda doesn't reach into view-model state from a pool thread.
                var settings = BackgroundOcrService.CopySettings(session.Project.Export.Ocr);
                var workers = Workers;
                // The token passed to Task.Run only stops the lookup from starting if it was
                // cancelled already; once started, IsOcrCached runs to the end and the
                // IsStillCurrent check below discards a stale result.
                bool cached = await Task.Run(() => workers.IsOcrCached(request, settings), cancellation.Token);
                // The second reading replaces the first; its return value is ignored, so no
                // further lookup follows.
                if (IsStillCurrent(cancellation, session, current))
                    ShowTextLayer(current, characters, cached);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The page number is logged one-based: SourcePageIndex 0 is written as page 1.
                AppLog.Warn($"Reading the text layer of {source.FileName} page {current.SourcePageIndex + 1} failed", ex);
                if (IsStillCurrent(cancellation, session, current))
                    Page.SetTextLayer("Text layer unknown", "The page's text layer couldn't be read: " + ex.Message, true);
            }
        }
        finally
        {
            // The field is cleared only if it still holds this source, because a newer refresh may
            // have stored its own in the meantime. The source is always disposed here because this
            // call created it.
            if (ReferenceEquals(_textLayerCount, cancellation))
                _textLayerCount = null;
            cancellation.Dispose();
        }
    }

    /// <summary>Redraws the header reading once background OCR has finished with the page it waits for.</summary>
    private void RefreshOcrIndicatorFromBackground()
    {
        // Acts only when a page is waiting for background OCR and that same page, with the same
        // turns, is still shown.
        if (_indicatorAwaitingOcr is not { } page || CurrentReadablePage() != page) return;

        // Only the final states Ready and Failed change the reading; any other state leaves the
        // header waiting.
        if (_backgroundOcr.StateOf(page) is not (BackgroundPageState.Ready or BackgroundPageState.Failed)) return;

        // Reuses a count that was read before. Passing cached null lets ShowTextLayer judge the
        // background state again, and its return value is ignored, so no cache lookup starts from
        // here.
        if (Pdf.TryGetTextLayerChars(page.SourceId, page.SourcePageIndex, out int characters))
            ShowTextLayer(page, characters, cached: null);
    }

    /// <summary>
    /// Four conditions: this refresh wasn't cancelled, the view model is live, the session is the
    /// same object and the shown page key still matches.
    /// </summary>
    private bool IsStillCurrent(CancellationTokenSource cancellation, ProjectSession session, OcrPageKey page) =>
        !cancellation.IsCancellationRequested && !_disposed && ReferenceEquals(session, Session) &&
        CurrentReadablePage() == page;

    private void CancelTextLayerCount()
    {
        // Cancelling only signals; the running refresh's finally block disposes the source.
        _textLayerCount?.Cancel();
        _textLayerCount = null;
    }

    /// <summary>The shown page's key, or null when there's no page or its source is unavailable.</summary>
    private OcrPageKey? CurrentReadablePage()
    {
        int index = CurrentPage;
        // A CurrentPage of -1, or any index past the session's last page, means no readable page.
        if (index < 0 || index >= Session.PageCount) return null;

        var record = Session.Pages[index];
        return Context.IsPageUnavailable(record)
            ? null
            : new OcrPageKey(record.SourceId, record.SourcePageIndex, record.QuarterTurns);
    }

    /// <summary>
    /// Shows the page's text-layer reading on the header. True when the page would be OCR'd, the
    /// engine is ready, the cache hasn't been checked yet and background OCR has no state for it:
    /// the caller then checks the cache.
    /// </summary>
    private bool ShowTextLayer(OcrPageKey page, int characters, bool? cached)
    {
        var export = Session.Project.Export;
        // A project with no OCR settings is judged with default OcrSettings.
        var ocr = export.Ocr ?? new OcrSettings();
        string count = DisplayCount(characters, "character", "characters");
        string minimum = DisplayCount(ocr.MinTextLayerChars, "character", "characters");
        // OCR counts as on only when text files are exported and the source setting isn't
        // TextLayerOnly.
        bool ocrOn = export.ExportText && ocr.Source != TextSource.TextLayerOnly;
        var engine = Workers.OcrState;
        bool unavailable = engine == OcrEngineState.Unavailable;
        // AlwaysOcr wants OCR even for a page with thousands of characters; any other source
        // leaves the decision to NeedsOcr.
        bool wantsOcr = ocrOn && (ocr.Source == TextSource.OcrAll || ocr.NeedsOcr(characters));
        // Background state is asked for only when the page wants OCR; otherwise it keeps the
        // enum's default value.
        var background = wantsOcr ? _backgroundOcr.StateOf(page) : default;
        // Ready requires an engine that isn't Unavailable, plus either a finished background pass
        // or a cache hit reported by the caller.
        bool ready = !unavailable && (background == BackgroundPageState.Ready || cached == true);
        bool failed = !ready && background == BackgroundPageState.Failed;

        // The page is remembered as waiting only while OCR is wanted, the engine isn't Unavailable
        // and no outcome is known, so that RefreshOcrIndicatorFromBackground can redraw it later.
        _indicatorAwaitingOcr = !wantsOcr || ready || failed || unavailable ? null : page;

        // The branches follow the text layer itself, not wantsOcr, so an AlwaysOcr page that has
        // text is described in the first group.
        if (!ocr.NeedsOcr(characters))
        {
            string has = "The PDF has " + count + " of text on this page.";
            if (!export.ExportText)
                Page.SetTextLayer("Text layer", has + " Text files aren't exported (Production settings › Text & OCR).", false);
            else if (ocr.Source == TextSource.OcrAll && ready)
                Page.SetTextLayer("Text layer — OCR ready", has + " The export OCRs every page and ignores the text layer; this page's OCR text is already in the OCR cache, so the export just reads it.", false);
            else if (ocr.Source == TextSource.OcrAll)
                Page.SetTextLayer("Text layer — OCR'd anyway", has + " The export OCRs every page and ignores the text layer (Production settings › Text & OCR)." + (unavailable ? " " + Workers.StatusText : ""), unavailable);
            else
                Page.SetTextLayer("Text layer", has + " The export uses it as the page's text.", false);
        }
        else
        {
            // A count of zero is described as a scan or an image; a small non-zero count is shown
            // alongside the minimum.
            string scan = characters == 0
                ? "The PDF has no text on this page (a scan or an image)."
                : $"The PDF has only {count} of text on this page, fewer than {minimum}, so it counts as a scan.";
            // The last argument is true for readings where the page gets no text, OCR is
            // unavailable or OCR failed.
            if (!export.ExportText)
                Page.SetTextLayer("No text layer", scan + " Text files aren't exported.", false);
            else if (!ocrOn)
                Page.SetTextLayer("No text layer — OCR is off", scan + " OCR is off (Production settings › Text & OCR), so the export writes no text for it.", true);
            else if (unavailable)
                Page.SetTextLayer("No text layer — OCR unavailable", scan + " " + Workers.StatusText, true);
            else if (ready)
                Page.SetTextLayer("No text layer — OCR ready", scan + " Its OCR text is already in the OCR cache, so the export just reads it.", false);
            else if (failed)
                Page.SetTextLayer("No text layer — OCR failed", scan + " Background OCR couldn't recognise it (the log says why). The export tries again, and lists the page after the export if it fails there too.", true);
            else
                Page.SetTextLayer("No text layer — will be OCR'd", scan + " The export recognises its text with OCR" + (Workers.IsBackgroundOcrOn ? "; background OCR gets to it while you work." : "."), false);
        }

        // Example: a scanned page, OCR on, engine Ready, background Unknown and cached null
        // returns true. The caller looks in the cache, and the repeat call with cached false
        // returns false.
        return wantsOcr && engine == OcrEngineState.Ready && cached is null && background == BackgroundPageState.Unknown;
    }

    /// <summary>
    /// Uses current-culture grouping: 1 gives "1 character", and 1234 gives "1,234 characters"
    /// under an English culture.
    /// </summary>
    private static string DisplayCount(int value, string singular, string plural) =>
        value.ToString("N0", CultureInfo.CurrentCulture) + " " + (value == 1 ? singular : plural);

    /// <summary>Whether an export session is open.</summary>
    public bool IsExportRunning => Workers.IsExportSessionOpen;

    [ObservableProperty] public partial bool ShowUpdateChip { get; private set; }
    [ObservableProperty] public partial string UpdateChipText { get; private set; }
    [ObservableProperty] public partial string UpdateChipGlyph { get; private set; }
    [ObservableProperty] public partial string UpdateChipToolTip { get; private set; }
    [ObservableProperty] public partial string UpdateChipName { get; private set; }
    [ObservableProperty] public partial string UpdateChipHelp { get; private set; }

    [ObservableProperty] public partial string UpdateToastText { get; private set; }
    [ObservableProperty] public partial string UpdateToastActionText { get; private set; }
    [ObservableProperty] public partial string UpdateToastActionHelp { get; private set; }

    /// <summary>The toast's static sentence, bound as a tool tip.</summary>
    public string UpdateToastHelp => "From the keyboard: Help › Check for updates… (Alt+H, then U).";

    /// <summary>False for the "install failed" toast, which has no chip to point to.</summary>
    public bool UpdateToastFollowsChip => _updateToastKind != UpdateToastKind.NotInstalled;

    /// <summary>True when updates are managed by policy; the auto-check checkbox hides then.</summary>
    [ObservableProperty] public partial bool UpdatesManagedByPolicy { get; private set; }

    [ObservableProperty] public partial bool CanChangeAutoCheck { get; private set; }

    [ObservableProperty] public partial string AutoCheckToolTip { get; private set; }

    /// <summary>Raised when the toast's text is set so its element animates in.</summary>
    public event EventHandler? UpdateToastRequested;

    /// <summary>The auto-update checkbox.</summary>
    public bool AutoCheckForUpdates
    {
        get => Updates.AutoCheckEnabled;
        set
        {
            // An unchanged value neither writes to the service nor raises a change; a change made
            // by the service itself reaches the view through OnUpdatesPropertyChanged.
            if (Updates.AutoCheckEnabled == value) return;
            Updates.AutoCheckEnabled = value;
            OnPropertyChanged();
        }
    }

    /// <summary>True once Restart to update has been requested and the close won't stop at an
    /// unsaved-changes prompt (the project is clean, or its discard is already pending).</summary>
    public bool IsRestartingToUpdate => _restartingToUpdate && (!Session.IsDirty || IsDiscardPending);

    /// <summary>
    /// Wires the service: points the toast and the menu label at its notifications and refreshes
    /// the update state shown.
    /// </summary>
    public void AttachUpdates(IUpdateService updates)
    {
        // Null is refused before the old service is unhooked, so a bad call leaves the current
        // wiring in place.
        ArgumentNullException.ThrowIfNull(updates);

        // Unhooks the service that Updates held until now, so a repeat attach never leaves two
        // subscriptions.
        DetachUpdates();
        Updates = updates;
        updates.PropertyChanged += OnUpdatesPropertyChanged;
        updates.Notice += OnUpdateNotice;

        // Updates and the checkbox are announced after the swap so that bindings read the new
        // service.
        OnPropertyChanged(nameof(Updates));
        OnPropertyChanged(nameof(AutoCheckForUpdates));
        RefreshUpdates();
    }

    /// <summary>
    /// Applies the downloaded update by scheduling it and closing the window. A dirty project goes
    /// through the discard prompt first; cancelling the prompt cancels the apply too. True when the
    /// window closes with the update scheduled.
    /// </summary>
    public bool RestartToUpdate()
    {
        if (_disposed) return false;

        // A second press arms nothing: the first one's apply is already running.
        if (_restartingToUpdate) return true;
        // The checks run before any prompt, so a refused restart never asks about unsaved changes.
        if (!MayRestartToUpdate()) return false;

        // A clean project closes at once and returns whether the apply was scheduled.
        if (!Session.IsDirty) return RequestRestartAndClose();

        bool closing = false;
        // closing becomes true only if the lambda reaches RequestRestartAndClose before RunAsync
        // returns; otherwise this call reports false.
        RunAsync(async () =>
        {
            if (!await ConfirmDiscardChangesAsync()) return;
            // The checks are repeated because an export, a busy operation or the update state can
            // change while the prompt is open.
            if (!MayRestartToUpdate()) return;

            closing = RequestRestartAndClose();
        });
        return closing;
    }

    /// <summary>
    /// Backs out of a Restart to update whose close was held up, so the scheduled apply doesn't
    /// run. A no-op when nothing's pending.
    /// </summary>
    public void CancelRestartToUpdate()
    {
        if (!_restartingToUpdate) return;

        // Clearing the flag makes IsRestartingToUpdate false, so the window's close is no longer
        // treated as a restart.
        _restartingToUpdate = false;

        Updates.CancelRestartRequest();
        AppLog.Info("Restart to update cancelled: the close was held up; the update stays ready");
    }

    /// <summary>The user saw the toast; a notice from the service is marked shown.</summary>
    public void UpdateToastSeen()
    {
        AppLog.Info("The update toast was seen: " + UpdateToastText);

        // Only toasts raised by a service notice hold one; other toasts have nothing to mark.
        if (_updateToastNotice is { } notice)
            Updates.MarkNoticeShown(notice);
    }

    /// <summary>
    /// Shows why a project couldn't be opened. When it was saved by a newer version, offers a check
    /// for updates, unless updates are switched off.
    /// </summary>
    private void ShowProjectOpenError(string message)
    {
        // Any error other than a project saved by a newer version is shown plainly.
        if (!UpdateText.IsNewerProjectError(message))
        {
            ShowError("Could not open the project", message);
            return;
        }

        // With updates switched off, the reason is added to the error and no check is offered.
        if (Updates.UnsupportedReason == UpdateUnsupportedReason.ManagedByPolicy)
        {
            ShowError("Could not open the project", message + "\n\n" + UpdateText.Unsupported(UpdateUnsupportedReason.ManagedByPolicy));
            return;
        }

        // The check is queued at Background priority, so it runs after this dialog call has
        // returned.
        if (Dialogs.Confirm(Owner, "Could not open the project", message, "Check for _updates", "Close",
                MessageKind.Error))
            _dispatcher.BeginInvoke(DispatcherPriority.Background, CheckForUpdates);
    }

    /// <summary>
    /// The command is disabled while a check runs; SetCheckingForUpdates raises the re-evaluation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private void CheckForUpdates()
    {
        RunAsync(CheckForUpdatesAsync);
    }

    private bool CanCheckForUpdates() => !_checkingForUpdates;

    /// <summary>Opens the update panel, unless the window is busy.</summary>
    [RelayCommand]
    private void ShowUpdateAvailable()
    {
        // A busy window ignores the request rather than queueing it.
        if (_disposed || IsBusy) return;

        Dialogs.ShowUpdateAvailable(Owner, Updates, RestartToUpdate);
    }

    /// <summary>The chip's own action, by the state the user sees it in: downloads, restarts, or opens
    /// the panel.</summary>
    [RelayCommand]
    private void OpenUpdateChip()
    {
        // The action follows the service's live state rather than the chip text last drawn.
        switch (Updates.State)
        {
            case UpdateState.Available:
                StartUpdateDownload();

                break;
            case UpdateState.Ready:
                RestartToUpdate();

                break;
            default:
                ShowUpdateAvailable();

                break;
        }
    }

    /// <summary>Clicking the toast: a ready update restarts to apply it; the "install failed" toast
    /// shows its details; anything else opens the panel.</summary>
    [RelayCommand]
    private void ActOnUpdateToast()
    {
        switch (_updateToastKind)
        {
            case UpdateToastKind.Ready:
                // A Ready toast can outlive the Ready state, so a stale click opens the
                // panel instead of a refused restart.
                if (Updates.State == UpdateState.Ready)
                    RestartToUpdate();
                else
                    ShowUpdateAvailable();

                break;
            case UpdateToastKind.NotInstalled:
                ShowWarning("Check for updates", UpdateText.NotInstalledDetails(_updateToastDetail));

                break;
            default:
                ShowUpdateAvailable();

                break;
        }
    }

    /// <summary>
    /// Starts the download without awaiting it: the chip and the panel show the progress.
    /// </summary>
    private void StartUpdateDownload()
    {
        if (_disposed) return;
        // The task isn't awaited; progress reaches the view through the service's property
        // changes.
        Updates.DownloadAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        // Also stops a second check started another way while the command is still disabled.
        if (_checkingForUpdates || _disposed) return;

        // An update already found, downloading or ready: the panel shows it instead of a new check.
        var updates = Updates;
        if (updates.State is UpdateState.Available or UpdateState.Downloading or UpdateState.Ready)
        {
            ShowUpdateAvailable();
            return;
        }

        SetCheckingForUpdates(true);

        UpdateCheckOutcome outcome;
        try
        {
            if (updates.State is not UpdateState.Idle)
                ShowStatus("Checking for updates…");

            // If CheckNowAsync throws, the finally block still re-enables the command and the
            // exception goes to this method's caller.
            outcome = await updates.CheckNowAsync(manual: true);
        }
        finally
        {
            SetCheckingForUpdates(false);

            // Clears the status line only if it still shows this check's text, so a newer status
            // isn't wiped.
            if (StatusMessage == "Checking for updates…")
                ShowStatus("");
        }

        // The window may have closed during the check; nothing is shown then.
        if (_disposed) return;

        var message = UpdateText.CheckResult(outcome, updates.CurrentVersion, updates.UnsupportedReason,
            updates.LastError);
        // A null message means the check found something to show in the panel.
        if (message is not null)
        {
            ShowUpdateMessage(message);

            return;
        }

        ShowUpdateAvailable();
    }

    private void SetCheckingForUpdates(bool value)
    {
        _checkingForUpdates = value;
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
    }

    private void ShowUpdateMessage(UpdateMessage message)
    {
        var kind = message.IsWarning ? MessageKind.Warning : MessageKind.Info;
        if (!message.OffersDownloadPage)
        {
            Dialogs.ShowMessage(Owner, "Check for updates", message.Text, kind);
            return;
        }

        // Declining the offer ends here with no further message.
        if (!Dialogs.Confirm(Owner, "Check for updates", message.Text, "_Open download page", "Close", kind))
            return;

        // When the browser can't be opened, the download address is shown as text the user can
        // copy.
        if (!SupportLinks.Open(UpdateText.DownloadPage))
        {
            ShowInfo("Check for updates",
                "The browser couldn't be opened. The latest version is at:\n\n" + UpdateText.DownloadPage.AbsoluteUri);
        }
    }

    /// <summary>
    /// The checks Restart to update needs before any dialogs: no export running, nothing busy, a
    /// downloaded update and no restart block. Each refusal tells the user why.
    /// </summary>
    private bool MayRestartToUpdate()
    {
        if (_disposed) return false;

        // An export takes priority and is explained in a dialog; a busy operation only gets a
        // status line.
        if (IsExportRunning)
        {
            ShowInfo("Restart to update",
                "Restart when the export finishes. The update stays ready, and if you don't restart it's applied when you quit SelsaRel.");
            return false;
        }

        if (IsBusy)
        {
            ShowStatus("Restart to update once the current operation finishes.");
            return false;
        }

        if (Updates.State != UpdateState.Ready)
        {
            ShowInfo("Restart to update",
                "There is no downloaded update to apply. Help › Check for updates… looks for one.");
            return false;
        }

        // A restart block from the service gives its own message to the user.
        if (Updates.GetRestartBlock() is { } block)
        {
            ShowInfo("Restart to update", block.Message);
            return false;
        }

        return true;
    }

    /// <summary>Schedules the apply, reopening the open project's file afterwards if there is one,
    /// then closes the window. False when the apply couldn't be scheduled; the reason has shown
    /// already.</summary>
    private bool RequestRestartAndClose()
    {
        // The collection expression builds a one-path array; an unsaved project reopens nothing.
        var reopen = Session.FilePath is { } path ? [path] : Array.Empty<string>();
        if (!Updates.ScheduleRestartToApply(reopen))
        {
            // The chip follows the state, so a version held back for it goes once the chip does.
            _drawnUpdateState = Updates.State;
            if (!UpdateText.ShowsChip(_drawnUpdateState))
                _pendingUpdateVersion = null;

            // The block's own message is preferred over the generic failure text built from
            // LastError.
            ShowWarning("Restart to update",
                Updates.GetRestartBlock()?.Message ?? UpdateText.RestartFailed(Updates.LastError));

            return false;
        }

        string reopens = reopen.Length > 0 ? "; reopening " + reopen[0] : "";
        AppLog.Info("Restart to update requested" + reopens + ": SelsaRel closes, and the update is applied once it has");

        // The flag is set before Exit is posted, so the close that follows sees
        // IsRestartingToUpdate.
        _restartingToUpdate = true;
        // Exit is queued rather than called, so this method returns true to its caller before the
        // window starts closing.
        _dispatcher.BeginInvoke(DispatcherPriority.Normal, Exit);
        return true;
    }

    private void DetachUpdates()
    {
        Updates.PropertyChanged -= OnUpdatesPropertyChanged;
        Updates.Notice -= OnUpdateNotice;
    }

    private void OnUpdatesPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The service may raise events from any thread; the handler queues itself on the
        // dispatcher with the same arguments and returns.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Background, () => OnUpdatesPropertyChanged(sender, e));
            return;
        }

        // Checked after the hop, since the view model may have been disposed while the call waited
        // in the queue.
        if (_disposed) return;

        // A null property name means every property changed, so the checkbox is refreshed in that
        // case as well.
        if (e.PropertyName is null or nameof(IUpdateService.AutoCheckEnabled))
            OnPropertyChanged(nameof(AutoCheckForUpdates));

        RefreshUpdates();
    }

    private void OnUpdateNotice(object? sender, UpdateNotice notice)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Background, () => OnUpdateNotice(sender, notice));
            return;
        }

        if (_disposed) return;

        // The notice's kind is mapped to a toast kind before the toast is drawn.
        ShowUpdateToast(UpdateText.ToastKind(notice.Kind), notice.Version);
        _updateToastNotice = notice;
    }

    /// <summary>
    /// Shows the toast: its text and click action, then asks the view to animate it in.
    /// </summary>
    private void ShowUpdateToast(UpdateToastKind kind, string version, string detail = "")
    {
        // A notice from the service sets its own right after this (OnUpdateNotice); any other
        // toast mustn't inherit a notice the last toast still held.
        _updateToastNotice = null;
        _updateToastKind = kind;
        _updateToastDetail = detail;
        UpdateToastText = UpdateText.ToastText(kind, version);
        UpdateToastActionText = UpdateText.ToastAction(kind);
        UpdateToastActionHelp = UpdateText.ToastActionHelp(kind);
        // UpdateToastFollowsChip is computed from the kind and raises no change of its own, so it
        // is announced here.
        OnPropertyChanged(nameof(UpdateToastFollowsChip));
        // Raised last so that the view animates in a toast whose text and action are already set.
        UpdateToastRequested?.Invoke(this, EventArgs.Empty);
    }
}
