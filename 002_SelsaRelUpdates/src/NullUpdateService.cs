/*
 * The do-nothing update service: it stays Unsupported with the reason it was given, offers
 * nothing, never checks, downloads or applies, and raises no events. The factory hands it out
 * whenever the real service can't or mustn't run, and the app starts with it before the real one
 * is attached.
 */
using System.ComponentModel;

namespace SelsaRel.Updates;

/// <summary>
/// The update service of a copy that can't update itself; <see cref="UnsupportedReason"/> says why.
/// </summary>
/// <param name="reason">Why updates are off for this copy.</param>
/// <param name="currentVersion">The running version, shown as it is.</param>
public sealed class NullUpdateService(UpdateUnsupportedReason reason, string currentVersion) : IUpdateService
{
    /// <summary>Never raised: nothing here changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }

    /// <summary>Never raised: there is nothing to announce.</summary>
    public event EventHandler<UpdateNotice>? Notice { add { } remove { } }

    public UpdateState State => UpdateState.Unsupported;

    public UpdateUnsupportedReason UnsupportedReason { get; } = reason;

    public UpdateOffer? Offer => null;

    public int DownloadPercent => 0;

    public string CurrentVersion { get; } = currentVersion ?? "";

    /// <summary>Kept for the settings binding; no check ever runs.</summary>
    public bool AutoCheckEnabled { get; set; }

    public string LastError => "";

    public void StartAutomaticChecks(Func<bool> canCheckNow) { }

    public Task<UpdateCheckOutcome> CheckNowAsync(bool manual, CancellationToken cancellationToken = default) =>
        Task.FromResult(UpdateCheckOutcome.Unsupported);

    public Task<bool> DownloadAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

    public void CancelDownload() { }

    public RestartBlock? GetRestartBlock() => null;

    public bool ScheduleRestartToApply(IReadOnlyList<string> restartArguments) => false;

    public void MarkNoticeShown(UpdateNotice notice) { }

    public void CancelRestartRequest() { }

    public void ApplyOnExitIfReady() { }

    public void Dispose() { }
}
