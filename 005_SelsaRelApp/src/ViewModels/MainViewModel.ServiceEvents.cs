/*
 * Keeps the main window's bindable state in step with the update service, the worker pool,
 * background OCR and the app settings. Update state is copied into chip properties and can raise
 * one toast when a download or install falls back. Worker, power and failure events are posted to
 * the dispatcher at Background priority, and each posted callback checks _disposed first. These
 * handlers restart or retune background OCR, then refresh the status bar and the settings bar.
 * Generated property-change hooks write each view choice to Settings as it changes.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;
using SelsaRel.Pdf;
using SelsaRel.Workers;
using SelsaRel.Core.Persistence;
using SelsaRel.Updates;

namespace SelsaRel.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
  private static readonly TimeSpan SettingsBarDelay = TimeSpan.FromMilliseconds(300);

  private static readonly HashSet<string> ConditionNotes = new(StringComparer.Ordinal)
  {
    "Auto-save failed",
    "Auto-save paused",
    "Recovery copy failed",
    "Recovery copy redirected",
  };

  /// <summary>
  /// Autosave copies go under the user's local application data, in SelsaRel\autosave.
  /// </summary>
  private static readonly string AutosaveFolder = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelsaRel", "autosave");

  private static readonly IReadOnlyList<PdfBookmark> NoBookmarks = Array.Empty<PdfBookmark>();

  private static readonly TimeSpan EmergencyProbeTimeout = TimeSpan.FromSeconds(2);

  private static readonly TimeSpan TextLayerDelay = TimeSpan.FromMilliseconds(150);

  // The view model only mirrors the update service's state for bindings.
  private void RefreshUpdates()
  {
    // State, offer, percent and error are read once, so all the chip properties below are built
    // from the same snapshot. A null error becomes empty so that the toast check can test its
    // length.
    var u = Updates;
    var state = u.State;
    var offer = u.Offer;
    var percent = u.DownloadPercent;
    var lastError = u.LastError ?? "";

    ShowUpdateChip = UpdateText.ShowsChip(state);
    UpdateChipText = UpdateText.ChipText(state, offer, percent);
    UpdateChipGlyph = UpdateText.ChipGlyph(state);
    UpdateChipToolTip = UpdateText.ChipToolTip(state, offer, u.CurrentVersion, percent, lastError);
    UpdateChipName = UpdateText.ChipName(state, offer, percent);
    UpdateChipHelp = UpdateText.ChipHelp(state);
    UpdatesManagedByPolicy = u.UnsupportedReason == UpdateUnsupportedReason.ManagedByPolicy;
    CanChangeAutoCheck = state != UpdateState.Unsupported;
    AutoCheckToolTip = UpdateText.AutoCheckToolTip(state, u.UnsupportedReason);

    var suffix = UpdateText.TitleSuffix(state, offer);
    // The window title is rebuilt only when the suffix actually changes.
    if (suffix != _updateTitleSuffix)
    {
      _updateTitleSuffix = suffix;
      UpdateTitle();
    }

    // This runs on every refresh, even when nothing visible changed, because it records the drawn
    // state that the next transition is compared with.
    ToastIfTheUpdateFellBack(state, offer, lastError);
  }

  // While an update is downloading or ready, the version it is after is
  // remembered. Leaving those states with an error shows one toast for
  // the transition: a download that fell back names that version, any
  // other exit reports the error.
  private void ToastIfTheUpdateFellBack(UpdateState state, UpdateOffer? offer, string lastError)
  {
    var previous = _drawnUpdateState;
    // The new state is stored before any early return, so each transition is judged exactly once.
    _drawnUpdateState = state;

    if (state is UpdateState.Downloading or UpdateState.Ready)
    {
      // If the offer is null, the version remembered earlier is kept.
      _pendingUpdateVersion = offer?.Version ?? _pendingUpdateVersion;
      return;
    }
    // Only leaving Downloading or Ready can raise a toast.
    if (previous is not (UpdateState.Downloading or UpdateState.Ready))
      return;

    var version = _pendingUpdateVersion;
    _pendingUpdateVersion = null;
    // The remembered version is cleared even when no toast follows, so a clean exit never leaks it
    // into a later transition.
    if (lastError.Length == 0)
      return;

    // For example, Downloading back to Available with an error gives a DownloadFailed toast naming
    // the version and no error text. Ready to any other state with an error gives NotInstalled
    // with the error.
    if (previous == UpdateState.Downloading && state == UpdateState.Available)
      ShowUpdateToast(UpdateToastKind.DownloadFailed, offer?.Version ?? version, "");
    else
      ShowUpdateToast(UpdateToastKind.NotInstalled, version, lastError);
  }

  private void OnWorkersStateChanged(object? sender, EventArgs e)
  {
    _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
    {
      if (_disposed)
        return;

      // Background OCR starts over from the current page with the new pool.
      _backgroundOcr.Restart(CurrentPage);
      UpdateTextLayerIndicator();
      ScheduleSettingsBarRefresh(true);

      // Each distinct start-up error is announced once.
      var error = Workers.WorkerError;
      // An error equal to the last one announced stays silent, so repeated state changes don't
      // repeat the warning.
      if (error != null && error != _announcedWorkerError)
      {
        _announcedWorkerError = error;
        ShowStatusWarning("Worker processes couldn't start; exports run inside SelsaRel without OCR. See the log (Help › Open log folder).",
          "Workers didn't start");
      }
    });
  }

  private void OnWorkerPoolReplacing(object? sender, EventArgs e)
  {
    _backgroundOcr.Stop();
  }

  private void OnWorkerSettingsChanged(object? sender, EventArgs e)
  {
    // Settings are saved on every change, including ones that leave the effort as it was.
    SaveSettings();
    var previous = _backgroundOcrEffort;
    var effort = _backgroundOcrEffort = Workers.BackgroundOcrEffort;
    if (effort == previous)
      return;

    ScheduleSettingsBarRefresh(true);
    // Turning background OCR on or off restarts it; a change of effort only retunes it.
    if ((previous == BackgroundOcrEffort.Off) != (effort == BackgroundOcrEffort.Off))
      _backgroundOcr.Restart(CurrentPage);
    else
      _backgroundOcr.OnEffortChanged();
    RefreshBackgroundOcrStatus();

    // The battery note appears only when the effective effort differs from the chosen one.
    ShowStatus(effort == BackgroundOcrEffort.Off
      ? "Background OCR is off."
      : Workers.EffectiveBackgroundOcrEffort != effort
        ? $"Background OCR effort: {effort} (Low while on battery power)."
        : $"Background OCR effort: {effort}.");
  }

  private void OnPowerSourceChanged(object? sender, EventArgs e)
  {
    _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
    {
      if (_disposed)
        return;

      _backgroundOcr.OnEffortChanged();
      RefreshBackgroundOcrStatus();
      ScheduleSettingsBarRefresh(true);

      // Off and Low are the same on battery, so there is nothing to say.
      if (Workers.BackgroundOcrEffort <= BackgroundOcrEffort.Low)
        return;

      // Reached only for efforts above Low, so switching the power source always changes the
      // effective effort here.
      ShowStatus(Workers.IsOnBattery
        ? "On battery power: background OCR slowed down to Low."
        : $"Plugged in: background OCR is back to {Workers.BackgroundOcrEffort}.");
    });
  }

  private void OnWorkerFailed(object? sender, WorkerFailure failure)
  {
    // Remembered so one summary can name it; the count decides the wording.
    Volatile.Write(ref _lastWorkerFailure, failure);
    // Only the first failure of a burst posts a summary. Later failures only raise the count until
    // ShowWorkerFailures resets it. For example, three failures arriving before the dispatcher
    // runs give one post with count 3.
    if (Interlocked.Increment(ref _pendingWorkerFailures) == 1)
      _dispatcher.BeginInvoke(DispatcherPriority.Background, ShowWorkerFailures);
  }

  private void ShowWorkerFailures()
  {
    // Resetting to zero means the next failure posts a fresh summary.
    var count = Interlocked.Exchange(ref _pendingWorkerFailures, 0);
    var last = Volatile.Read(ref _lastWorkerFailure);
    if (_disposed || count == 0 || last is null)
      return;

    // A long reason is cut before it reaches the status bar.
    var reason = last.Reason.Length > MaxReasonLength
      ? last.Reason[..MaxReasonLength] + "…"
      : last.Reason;
    ShowStatusWarning(count == 1
      ? $"A worker process failed on {DescribeJob(last)} ({reason}). It was logged (Help › Open log folder)."
      : N(count) + " worker jobs failed, the last on " + DescribeJob(last)
        + ". They were logged (Help › Open log folder).", "Worker job failed");
  }

  /// <summary>
  /// With no source path, the job kind is shown. Otherwise the file name is shown, plus the
  /// zero-based page index plus one when there is one. For example, index 4 of a file a.pdf reads
  /// as page 5 of a.pdf.
  /// </summary>
  private static string DescribeJob(WorkerFailure failure) =>
    failure.SourcePath is not { } source ? "a job (" + failure.JobKind + ")"
      : Path.GetFileName(source) is var name && failure.SourcePageIndex is { } page
        ? name + " page " + N(page + 1) : name;

  private void OnBackgroundOcrProgress(object? sender, EventArgs e)
  {
    if (_disposed)
      return;

    RefreshBackgroundOcrStatus();
    RefreshOcrIndicatorFromBackground();
  }

  private void RefreshBackgroundOcrStatus()
  {
    var progress = _backgroundOcr.Progress;
    // Nothing is shown when OCR is inactive, or when no page needs OCR and none is still being
    // checked.
    if (!progress.Active || (progress.NeedOcr == 0 && progress.Checking == 0))
    {
      StatusOcr = "";
      StatusOcrDetail = "";
      StatusOcrHasFailures = false;
      return;
    }

    var effort = Workers.BackgroundEffortLabel;
    // For example, Ready 3, NeedOcr 10 and Checking 2 give the ready count over the need count
    // followed by an ellipsis. One failure then appends a failed part, and a non-empty effort
    // label is appended last.
    var label = progress.NeedOcr != 0
      ? $"OCR ready {N(progress.Ready)} / {N(progress.NeedOcr)}{(progress.Checking > 0 ? "…" : "")}"
      : "Checking pages for OCR…";
    StatusOcr = label
      + (progress.Failed > 0 ? " · " + N(progress.Failed) + " failed" : "")
      + (effort.Length > 0 ? " · " + effort : "");
    StatusOcrDetail = DescribeBackgroundOcr(progress);
    StatusOcrHasFailures = progress.Failed > 0;
  }

  private string DescribeBackgroundOcr(BackgroundOcrProgress progress)
  {
    var effective = Workers.EffectiveBackgroundOcrEffort;
    // A limit of 1 reads as one worker and a larger limit as "up to" that many. A limit of zero or
    // less falls back to "idle workers".
    var scale = Workers.BackgroundWorkerLimit is > 0 and var limit
      ? (limit == 1 ? "1 worker" : "up to " + WorkerPoolService.DescribeWorkers(limit))
      : "idle workers";

    var detail = new StringBuilder();
    detail.Append("Background OCR (").Append(effective).Append("): while you work, ")
      .Append(scale).Append(" recognise the pages the export will OCR, so the export mostly ")
      .AppendLine("reads finished text from the OCR cache. They run at idle priority in "
        + "Windows' Efficiency mode, so anything you do comes first.");
    // The battery line appears only when the chosen effort is above the effective one.
    if (Workers.IsOnBattery && Workers.BackgroundOcrEffort > effective)
      detail.Append("On battery power it runs at Low; ").Append(Workers.BackgroundOcrEffort)
        .AppendLine(" resumes when the PC is plugged in.");
    detail.AppendLine();

    if (progress.NeedOcr > 0)
    {
      detail.Append(N(progress.Ready)).Append(" of ").Append(Pages(progress.NeedOcr))
        .Append(" that need OCR are ready");
      // The remaining count is added only while pages are still left to do.
      detail.AppendLine(progress.Remaining > 0 ? "; " + N(progress.Remaining) + " to go." : ".");
    }
    if (progress.Checking > 0)
    {
      detail.Append("Still checking ").Append(Pages(progress.Checking))
        .AppendLine(" for a text layer or cached OCR.");
    }
    if (progress.Paused)
      detail.AppendLine("Paused while the export runs: its own OCR goes first.");
    if (progress.Failed > 0)
    {
      detail.Append("OCR failed on ").Append(Pages(progress.Failed))
        .AppendLine(" (logged; Help › Open log folder). The export tries them again and lists any that still fail.");
    }
    detail.AppendLine().Append("Change the effort, or turn it off, in Production settings › Text & OCR.");

    return detail.ToString();
  }

  // View choices are written to the app settings as they change.
  partial void OnHasPagesChanged(bool value) => ScheduleSettingsBarRefresh(true);

  partial void OnZoomModeChanged(ZoomMode value) => Settings.Zoom = value;

  partial void OnCustomZoomChanged(double value) => Settings.CustomZoom = value;

  partial void OnShowThumbnailsChanged(bool value) => Settings.ShowThumbnails = value;

  partial void OnShowSettingsBarChanged(bool value)
  {
    Settings.ShowSettingsBar = value;
    ScheduleSettingsBarRefresh(true);
  }

  partial void OnSettingsBarPinnedChanged(bool value) => Settings.SettingsBarPinned = value;

  // A warning raised while the status bar was hidden is shown again when it comes back.
  partial void OnShowStatusBarChanged(bool value)
  {
    Settings.ShowStatusBar = value;
    // The message is restored when the bar reappears. The third element is passed as the second
    // argument only when it differs from the message.
    if (value && _warning is { } warning)
      ShowStatus(warning.Item1, warning.Item3 == warning.Item1 ? null : warning.Item3);
    UpdateTitle();
  }

  partial void OnShowRenderTimeChanged(bool value)
  {
    Settings.ShowRenderTime = value;
    // A render time is shown only if the option is on and at least one render has been recorded.
    StatusRender = value && _hasRender ? FormatRender(_lastRender) : "";
  }

  partial void OnViewerDetailsExpandedChanged(bool value) => Settings.ViewerDetailsExpanded = value;

  partial void OnThemeChanged(AppTheme value)
  {
    Settings.Theme = value;
    // ThemeService.Current may be null, in which case only the setting is stored.
    ThemeService.Current?.SetPreference(value);
  }

  partial void OnCurrentListChanged(ListViewKind value) => Map.SetActive(value == ListViewKind.Map);

  partial void OnMapDensityChanged(MapDensity value)
  {
    Settings.MapDensity = value;
    Map?.SetDensity(value);
  }

  partial void OnShowMapGridChanged(bool value) => Settings.MapShowsGrid = value;

  // The Run commands re-read their guards whenever the busy state flips.
  partial void OnIsBusyChanged(bool value)
  {
    RunCommand.NotifyCanExecuteChanged();
    RunButtonCommand.NotifyCanExecuteChanged();
  }

  private sealed class BusyScope : IDisposable
  {
    /// <summary>
    /// The owner is cleared after the first Dispose, so EndBusy runs once even if the scope is
    /// disposed twice.
    /// </summary>
    private MainViewModel? _owner;
    public BusyScope(MainViewModel owner) => _owner = owner;
    public void Dispose()
    {
      _owner?.EndBusy();
      _owner = null;
    }
  }

  private readonly partial record struct RelinkResult(
    RelinkOutcome Outcome, string? Path = null, int PageCount = 0, bool Automatic = false);
}
