/*
 * Backs a licence dialog: it mirrors the status held by LicensingService into bindable text and
 * visibility flags, and runs the user's licence actions through that service's manager. Each
 * online action goes through RunAsync, which owns the busy flag and a cancellable token, and then
 * Report, which accepts the returned status and shows either a success line or an explained
 * refusal. Status changes from the service are re-announced for every dependent property listed in
 * StatusProperties. When the dialog was opened locked or for the agreement, Unlocked fires at most
 * once, as soon as neither the agreement step nor the lock remains.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Licensing;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// The licence and seat management screen: the licence agreement step, activation,
/// check-in, deactivation, offline request codes, imported licence files and the
/// computers holding seats. When the screen was opened because the licence is locked
/// (<see cref="OpenedLocked"/>) or for the agreement, <see cref="Unlocked"/> is raised
/// once neither holds any more. Every decision is taken by <see cref="LicensingService"/>,
/// not here.
/// </summary>
public sealed partial class LicenceViewModel : ObservableObject, IDisposable
{
    private readonly LicensingService _licensing;
    /// <summary>
    /// Stays true after the agreement is accepted, so RaiseUnlockedIfDone still treats a screen
    /// opened only for the agreement as one that must announce unlocking.
    /// </summary>
    private readonly bool _openedForEula;
    /// <summary>
    /// The running operation's cancellation source, published so CancelOperation and Dispose can
    /// reach it; null while idle.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Set when an activation is refused with "trial_used"; it doesn't come from the status, so it
    /// persists for the life of this view model.
    /// </summary>
    private bool _trialUsedHere;
    private bool _unlockRaised;
    private bool _disposed;

    public LicenceViewModel(LicensingService licensing, bool openedLocked, string? notice = null)
    {
        _licensing = licensing ?? throw new ArgumentNullException(nameof(licensing));
        OpenedLocked = openedLocked;
        // Both flags start from the same check; IsEulaStep is cleared on acceptance while
        // _openedForEula keeps the original answer.
        IsEulaStep = _openedForEula = EulaTerms.IsAcceptanceNeeded(licensing.Manager.EulaAcceptance);
        Notice = notice ?? "";
        KeyInput = "";
        BusyText = "";
        ErrorText = "";
        SuccessText = "";
        RequestCode = "";
        RequestCodeHint = "";
        PastedLicence = "";
        _licensing.PropertyChanged += OnLicensingPropertyChanged;
        // Runs after the empty defaults above, so the screen starts with the hint for an empty key
        // rather than an empty hint.
        UpdateRequestCode();
    }

    /// <summary>Raised once a screen opened locked or for the licence agreement is no longer needed, so the opener can close the dialog.</summary>
    public event EventHandler? Unlocked;

    /// <summary>Whether the dialog was opened because the licence is locked.</summary>
    public bool OpenedLocked { get; }

    /// <summary>The wording for why the dialog was opened; empty otherwise.</summary>
    public string Notice { get; }

    /// <summary>
    /// Whether the dialog is showing the licence agreement step rather than the ordinary
    /// licence screen: set when an acceptance is needed, cleared once it is accepted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLicenceStep), nameof(CloseText), nameof(WindowTitle))]
    public partial bool IsEulaStep { get; private set; }

    /// <summary>
    /// Always the inverse of IsEulaStep, refreshed through the NotifyPropertyChangedFor on that
    /// property.
    /// </summary>
    public bool IsLicenceStep => !IsEulaStep;

    /// <summary>The window title: the licence screen's, or the agreement step's.</summary>
    public string WindowTitle => IsEulaStep ? "Licence agreement" : "Licence";

    /// <summary>The licence agreement's address as shown: its host and path, scheme and port omitted; see <see cref="EulaTerms.Url"/>.</summary>
    public string EulaAddress => EulaTerms.Url.Host + EulaTerms.Url.AbsolutePath;

    /// <summary>The current licence status.</summary>
    public LicenceStatus Status => _licensing.Status;

    /// <summary>Whether the application is locked.</summary>
    public bool IsLocked => Status.IsLocked;

    /// <summary>The close button's text: Quit while locked or on the agreement step, Close otherwise.</summary>
    public string CloseText => IsEulaStep || IsLocked ? "_Quit" : "Close";

    /// <summary>
    /// Text and warning state come from LicenceText; both are re-announced whenever the service's
    /// status changes.
    /// </summary>
    public string StateTag => LicenceText.StateTag(Status);

    /// <summary>
    /// The licence element's kind ("Done" licensed, "Warn" a warning state,
    /// "Neutral" otherwise), mapped to a style by the view.
    /// </summary>
    public string TagKind => LicenceText.StateIsWarning(Status) ? "Warn" : Status.State == LicenceState.ProActive ? "Done" : "Neutral";

    public string Message => Status.Message;

    /// <summary>
    /// Claims are hidden when the state is Unlicensed, even if the status carries some; every detail and
    /// action flag below reads this rather than Status.Claims.
    /// </summary>
    private LicenceClaims? Claims => Status.State == LicenceState.Unlicensed ? null : Status.Claims;

    public bool ShowDetails => Claims is not null;

    /// <summary>The licence's edition and term, and whether it is an offline licence.</summary>
    public string EditionText
    {
        get
        {
            var claims = Claims;
            // For example, a perpetual offline licence reads as the edition followed by " ·
            // perpetual · offline"; any edition other than Pro is shown as " · 14 days".
            return claims is null
                ? ""
                : LicenceText.Edition(claims)
                  + (claims.Edition == LicenceEdition.Pro ? " · perpetual" : " · 14 days")
                  + (claims.Offline ? " · offline" : "");
        }
    }

    public string HolderText => Claims?.Holder ?? "";

    public string MaskedKey
    {
        get
        {
            var claims = Claims;
            return claims is null ? "" : LicenceText.MaskedKey(claims);
        }
    }

    /// <summary>The name of this computer.</summary>
    public string MachineName => _licensing.MachineName;

    /// <summary>Which releases the licence covers, and the running version.</summary>
    public string CoverageText
    {
        get
        {
            var claims = Claims;
            // Empty without claims; otherwise the coverage text, then the running version, e.g. "…
            // releases and earlier · this is " followed by the version.
            return claims is null ? "" : LicenceText.Coverage(claims) + " releases and earlier · this is " + _licensing.Version.Version;
        }
    }

    /// <summary>The end row's label.</summary>
    public string EndsLabel => LicenceText.EndsRow(Status).Label;

    /// <summary>The end row's date.</summary>
    public string EndsText => LicenceText.EndsRow(Status).Value;

    /// <summary>The licence key field's heading: another key when an expired or a valid licence is held.</summary>
    public string KeySectionTitle => Status.State is LicenceState.TrialEnded or LicenceState.ProActive
        ? "Use another licence key"
        : "Activate a licence key";

    /// <summary>Buy is shown while no licence holds, unless the stored token is unreadable.</summary>
    public bool ShowBuy => !Status.TokenUnreadable && Status.State is LicenceState.Unlicensed or LicenceState.Invalid or LicenceState.VersionNotCovered or LicenceState.TrialEnded;

    /// <summary>Buying is the prominent action when the licence doesn't cover this version or has expired, or activation refused the trial here.</summary>
    public bool IsUpgradeProminent => _trialUsedHere || Status.State is LicenceState.VersionNotCovered or LicenceState.TrialEnded;

    /// <summary>The trial activation is offered until activation refuses it.</summary>
    public bool ShowStartTrial => !_trialUsedHere && !Status.TokenUnreadable && Status.State is LicenceState.Unlicensed or LicenceState.Invalid;

    /// <summary>Check now refreshes the verified record; meaningless with no record.</summary>
    public bool ShowCheckNow => Claims is not null && Status.State != LicenceState.Invalid;

    /// <summary>Deactivate frees the seat of an online licence.</summary>
    public bool ShowDeactivate => Claims is { Offline: false } && Status.State != LicenceState.Invalid;

    /// <summary>Remove is the offline counterpart; an unverified record is removed the same way.</summary>
    public bool ShowRemoveLocal => Claims is { Offline: true } || (Claims is not null && Status.State == LicenceState.Invalid);

    public bool ShowManageMachines => Claims is not null;

    /// <summary>What a seat is, shown next to the seat list.</summary>
    public string SeatHelp => "Each computer takes a seat; on a shared Windows server (Remote Desktop, Citrix, Azure Virtual Desktop) each user does. Cloned PCs must be sysprepped.";

    /// <summary>The buy page, for the current licence when there is one.</summary>
    public Uri BuyAddress => SupportLinks.Buy(Status.Claims?.LicenceId);

    /// <summary>The licence key the user typed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKeyInput))]
    public partial string KeyInput { get; set; }

    /// <summary>Whether a key has been entered.</summary>
    public bool HasKeyInput => !string.IsNullOrWhiteSpace(KeyInput);

    /// <summary>Whether an operation is running: every action is disabled meanwhile.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    public partial bool IsBusy { get; private set; }

    public bool IsIdle => !IsBusy;

    /// <summary>The running operation's caption.</summary>
    [ObservableProperty]
    public partial string BusyText { get; private set; }

    /// <summary>The inline explanation shown after a failed or refused request.</summary>
    [ObservableProperty]
    public partial string ErrorText { get; private set; }

    /// <summary>The inline confirmation shown after a successful request.</summary>
    [ObservableProperty]
    public partial string SuccessText { get; private set; }

    /// <summary>The computers holding seats when activation was refused because they are all taken.</summary>
    public ObservableCollection<string> Machines { get; } = [];

    /// <summary>
    /// True only after a "seats_full" refusal that listed at least one computer; cleared by
    /// ClearOutcome before each new action.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowMachines { get; private set; }

    /// <summary>The offline section's expander state, opened when activation fails with a network failure.</summary>
    [ObservableProperty]
    public partial bool IsOfflineOpen { get; set; }

    /// <summary>The offline request code for this computer and the entered key; recreated as the key changes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRequestCode))]
    public partial string RequestCode { get; private set; }

    /// <summary>
    /// An empty code means none could be made; RequestCodeHint then says why.
    /// </summary>
    public bool HasRequestCode => RequestCode.Length > 0;

    /// <summary>Why there is no request code to show yet, when there isn't.</summary>
    [ObservableProperty]
    public partial string RequestCodeHint { get; private set; }

    /// <summary>The licence file's text pasted into the offline section.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPastedLicence))]
    public partial string PastedLicence { get; set; }

    public bool HasPastedLicence => !string.IsNullOrWhiteSpace(PastedLicence);

    /// <summary>Activates the entered key on this computer.</summary>
    public async Task ActivateAsync()
    {
        // Each action returns at once while another runs, so operations never overlap and
        // _operation always refers to the current one.
        if (IsBusy)
        {
            return;
        }

        // A malformed key is rejected here, before any request reaches the licence service.
        if (!TryGetKey(out var key))
        {
            ShowError("That isn't a SelsaRel licence key. Keys look like UNZR-XXXXX-XXXXX-XXXXX-XXXXX; check for a missing or mistyped character.");
            return;
        }

        // Writes the normalised key back into the field, which also recreates the request code for
        // it through OnKeyInputChanged.
        KeyInput = key;
        var result = await RunAsync("Activating…", token => _licensing.Manager.ActivateAsync(key, token));
        // Null means the operation was cancelled or threw; RunAsync has already shown any error,
        // so nothing is reported.
        if (result is null)
        {
            return;
        }

        // A network failure opens the offline section so the user can fall back to a request code
        // and licence file.
        if (!result.Success && result.ErrorCode == "network")
        {
            IsOfflineOpen = true;
        }

        Report(result, $"Activated on {MachineName}.");
    }

    /// <summary>Checks in now and refreshes the verified record.</summary>
    public async Task CheckNowAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var result = await RunAsync("Checking in…", token => _licensing.Manager.CheckNowAsync(token));
        if (result is not null)
        {
            Report(result, "Checked in. The licence is up to date.");
        }
    }

    /// <summary>Deactivates this computer and frees its seat.</summary>
    public async Task DeactivateAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var result = await RunAsync("Deactivating…", token => _licensing.Manager.DeactivateAsync(token));
        if (result is not null)
        {
            Report(result, "Deactivated. The seat is free for another computer.");
        }
    }

    /// <summary>Removes the local licence record from this computer.</summary>
    public void RemoveLocal()
    {
        if (IsBusy)
        {
            return;
        }

        ClearOutcome();
        try
        {
            // Local and synchronous, so it bypasses RunAsync; the manager's returned status is
            // accepted directly and failures are shown inline.
            _licensing.Accept(_licensing.Manager.RemoveLocalLicence());
            SuccessText = "The licence was removed from this computer. Remove the computer in the account portal (Manage machines online) to free its seat; an offline licence file's seat frees once the file would have expired.";
        }
        catch (Exception ex)
        {
            AppLog.Error("Removing the local licence failed", ex);
            ShowError("The licence couldn't be removed: " + ex.Message);
        }
    }

    /// <summary>Imports the given licence text.</summary>
    public void Import(string text)
    {
        if (IsBusy)
        {
            return;
        }

        ClearOutcome();
        if (string.IsNullOrWhiteSpace(text))
        {
            ShowError("There is no licence to import. Paste the licence file's text, or choose the file.");
            return;
        }

        LicenceOperationResult result;
        try
        {
            // A refused import returns a result and goes to Report like an online action; only an
            // exception is handled here.
            result = _licensing.Manager.Import(text);
        }
        catch (Exception ex)
        {
            AppLog.Error("Importing a licence failed", ex);
            ShowError("The licence couldn't be imported: " + ex.Message);
            return;
        }

        if (result.Success)
        {
            // The pasted text is cleared only on success, so a refused licence stays in place for
            // correction.
            PastedLicence = "";
        }

        Report(result, $"Licence imported for {MachineName}.");
    }

    /// <summary>
    /// The licence agreement's Accept button: records the acceptance through the licensing
    /// manager and proceeds to the licence screen. When the acceptance couldn't be saved it
    /// is asked for again at the next start.
    /// </summary>
    public void AcceptEula()
    {
        // Ignored outside the agreement step or after disposal, so a repeated click can't record
        // the acceptance twice.
        if (!IsEulaStep || _disposed)
        {
            return;
        }

        bool stored;
        try
        {
            stored = _licensing.Manager.AcceptEula(EulaTerms.CurrentVersion);
        }
        catch (Exception ex)
        {
            AppLog.Error("Recording the licence agreement's acceptance failed", ex);
            // On an exception the screen stays on the agreement step, and nothing is shown to the
            // user beyond the log.
            return;
        }

        if (stored)
        {
            AppLog.Info("Licence agreement 2026-09-draft accepted");
        }
        else
        {
            AppLog.Warn("Licence agreement 2026-09-draft accepted, but the licence state couldn't be saved; SelsaRel asks again at the next start", null);
        }

        // The dialog proceeds even when the acceptance wasn't stored; only the log records that it
        // will be asked for again.
        IsEulaStep = false;
        RaiseUnlockedIfDone();
    }

    /// <summary>Cancels the running operation; the request is no longer awaited.</summary>
    public void CancelOperation() => _operation?.Cancel();

    /// <summary>
    /// Safe to call more than once; it stops status notifications from reaching this view model and
    /// cancels any running request.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _licensing.PropertyChanged -= OnLicensingPropertyChanged;
        _operation?.Cancel();
    }

    /// <summary>Normalises the typed key; false when it isn't a complete, well-formed key.</summary>
    private bool TryGetKey(out string key)
    {
        // Gives key a value on the path where the normaliser throws and the method returns false.
        key = "";
        try
        {
            return LicenceKey.TryNormalize(KeyInput, out key);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Checking a licence key failed", ex);
            return false;
        }
    }

    /// <summary>Recreates the request code from the entered key and this computer, or explains why there is none yet.</summary>
    private void UpdateRequestCode()
    {
        // Three outcomes: no key typed, a malformed key, or a code from the manager; a failure
        // from the manager is turned into a hint instead of propagating.
        if (!HasKeyInput)
        {
            RequestCode = "";
            RequestCodeHint = "Enter your licence key above first: the request code is made for that key and this computer.";
            return;
        }

        if (!TryGetKey(out var key))
        {
            RequestCode = "";
            RequestCodeHint = "The key above isn't complete or has a mistyped character.";
            return;
        }

        try
        {
            RequestCode = _licensing.Manager.CreateOfflineRequestCode(key);
            RequestCodeHint = "";
        }
        catch (Exception ex)
        {
            AppLog.Warn("Creating the offline request code failed", ex);
            RequestCode = "";
            RequestCodeHint = "The request code couldn't be made: " + ex.Message;
        }
    }

    /// <summary>Runs one licence service call under the busy caption, with cancellation and failures surfaced inline.</summary>
    private async Task<LicenceOperationResult?> RunAsync(string busyText, Func<CancellationToken, Task<LicenceOperationResult>> call)
    {
        ClearOutcome();
        // The source is disposed when this method returns; the finally block clears _operation so
        // CancelOperation never reaches a disposed source through it.
        using var operation = _operation = new CancellationTokenSource();
        try
        {
            BusyText = busyText;
            IsBusy = true;
            return await call(operation.Token);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            // The caption becomes the log text, e.g. "Activating…" gives "Activating failed".
            AppLog.Error($"{busyText.TrimEnd('…')} failed", ex);
            ShowError("Something went wrong: " + ex.Message);
            return null;
        }
        finally
        {
            // Runs on every exit path, so the busy caption and flag are always reset, even after
            // cancellation or an exception.
            _operation = null;
            BusyText = "";
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shows the outcome of one licence operation: the returned status is accepted first, then
    /// either a success line (the service's message or the fallback) or the refusal message with
    /// advice.
    /// </summary>
    private void Report(LicenceOperationResult result, string fallbackSuccess)
    {
        // After disposal a late result is dropped entirely, and its status is not accepted either.
        if (_disposed)
        {
            return;
        }

        // Even a refused result carries a status; accepting it before the advice below means
        // ShowBuy and ShowDetails already reflect the new state.
        _licensing.Accept(result.Status);
        if (result.Success)
        {
            SuccessText = string.IsNullOrWhiteSpace(result.Message) ? fallbackSuccess : result.Message;
            RaiseUnlockedIfDone();
            return;
        }

        var message = string.IsNullOrWhiteSpace(result.Message) ? "The licence service refused the request." : result.Message;
        message += LicenceText.FailureAdvice(result.ErrorCode, ShowBuy, ShowDetails);

        switch (result.ErrorCode)
        {
            case "seats_full":
                // Machines was emptied by ClearOutcome at the start of this operation, so the list
                // holds only this refusal's computers; a computer with no LastSeen reads as "last
                // seen never".
                foreach (var machine in result.Machines)
                {
                    Machines.Add($"{machine.Name} · last seen {(machine.LastSeen is { } seen ? LicenceText.Date(seen) : "never")}");
                }

                ShowMachines = Machines.Count > 0;
                break;
            case "trial_used":
                // These two properties depend on a field, not on the status, so they are announced
                // by hand.
                _trialUsedHere = true;
                OnPropertyChanged(nameof(IsUpgradeProminent));
                OnPropertyChanged(nameof(ShowStartTrial));
                break;
        }

        ShowError(message);
    }

    private void ShowError(string message)
    {
        // Success and error lines are mutually exclusive; setting one clears the other.
        SuccessText = "";
        ErrorText = message;
    }

    private void ClearOutcome()
    {
        ErrorText = "";
        SuccessText = "";
        // Resets the seat list along with the messages, so a new action never shows computers from
        // an earlier refusal.
        Machines.Clear();
        ShowMachines = false;
    }

    /// <summary>
    /// Every property derived from the status; one that reads Status but is missing here won't
    /// refresh in the view when the status changes.
    /// </summary>
    private static readonly string[] StatusProperties =
    [
        nameof(Status), nameof(StateTag), nameof(TagKind), nameof(Message),
        nameof(IsLocked), nameof(CloseText), nameof(ShowDetails), nameof(EditionText), nameof(HolderText), nameof(MaskedKey), nameof(CoverageText), nameof(EndsLabel), nameof(EndsText),
        nameof(KeySectionTitle), nameof(ShowBuy), nameof(ShowStartTrial), nameof(IsUpgradeProminent), nameof(ShowCheckNow), nameof(ShowDeactivate), nameof(ShowRemoveLocal), nameof(ShowManageMachines), nameof(BuyAddress),
    ];

    private void OnLicensingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only status changes matter; other service properties are ignored.
        if (e.PropertyName != nameof(LicensingService.Status))
        {
            return;
        }

        foreach (var name in StatusProperties)
        {
            OnPropertyChanged(name);
        }

        // While an operation runs, unlocking is left to Report after the result; _unlockRaised
        // prevents a second raise when both paths reach RaiseUnlockedIfDone.
        if (!IsBusy)
        {
            RaiseUnlockedIfDone();
        }
    }

    private void RaiseUnlockedIfDone()
    {
        // Never fires for a screen opened neither locked nor for the agreement. For example,
        // opened locked with the agreement already accepted, a successful activation that unlocks
        // the status raises it once; later changes are ignored.
        if ((!OpenedLocked && !_openedForEula) || IsEulaStep || IsLocked || _unlockRaised || _disposed)
        {
            return;
        }

        _unlockRaised = true;
        Unlocked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every edit of the key, typed or normalised by ActivateAsync, recreates the offline request
    /// code or its hint.
    /// </summary>
    partial void OnKeyInputChanged(string value) => UpdateRequestCode();
}
