/*
 * Drives the export dialog through its phases. CheckAsync goes from Checking to Review: it builds
 * the exporter and a project snapshot, validates it off the UI thread, and starts an OCR forecast
 * and a free-space watcher whose change events are merged into one review redraw. ExportAsync runs
 * the exporter on a pool thread with a fresh pace, telemetry, ETA estimator and issue ledger,
 * while a 250 ms dispatcher clock reads telemetry snapshots, renders the progress card and does
 * slower bookkeeping every fourth tick. Progress reports, pool events and monitor samples arrive
 * from other threads and are only stored or sent back to the dispatcher. When the run ends,
 * FinishRun freezes the details page, the phase becomes Succeeded or goes back through CheckAsync,
 * and BuildDetailsText collects everything into a copyable report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.App.Services.Monitoring;
using SelsaRel.App.Services.Monitoring.Wpf;
using SelsaRel.Core;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;
using SelsaRel.Workers;

namespace SelsaRel.App.Dialogs;

public sealed partial class ExportViewModel : ObservableObject
{
    /// <summary>
    /// Caps the validation and warning lines that Describe lists. For example, 250 issues become
    /// 200 lines plus one "…and 50 more." line.
    /// </summary>
    private const int MaxListedIssues = 200;
    /// <summary>
    /// How many low-confidence page ids the result sentence names before it ends in ", …"; the full
    /// list stays in LowConfidencePages.
    /// </summary>
    private const int LowConfidenceIdsInText = 5;
    /// <summary>
    /// Shown in RateText whenever the reading has no items-per-second value; BuildDetailsText
    /// compares against it to leave the rate out of the report.
    /// </summary>
    private const string NoRate = "—";

    /// <summary>
    /// After a pace switch during a run, the mode line keeps its settling wording for at least this
    /// long, whatever the pool reports.
    /// </summary>
    private static readonly TimeSpan SwitchMinimum = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Upper bound for the settling wording. Between 1.5 s and 30 s after a switch it stays only
    /// while ExportModeText.IsSettling still says so; past 30 s it ends regardless.
    /// </summary>
    private static readonly TimeSpan SettleLimit = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Interval handed to the gate that batches new-issue announcements in AnnounceChanges.
    /// </summary>
    private static readonly TimeSpan IssueAnnouncementInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long an Announcement-target text stays in AnnouncementText; a slow tick clears it once
    /// the stopwatch has moved this far past the time Announce stored.
    /// </summary>
    private static readonly TimeSpan AnnouncementShown = TimeSpan.FromSeconds(10);
    /// <summary>
    /// With the 250 ms clock, the slower bookkeeping in OnClock runs on one tick in four, so once a
    /// second.
    /// </summary>
    private const int SlowTickEvery = 4;

    private readonly ProjectSession _session;
    /// <summary>
    /// Called at most once per dialog, on a pool thread inside CheckAsync; the exporter is kept in
    /// _exporter and reused by every later check and run.
    /// </summary>
    private readonly Func<ProductionExporter> _exporterFactory;
    /// <summary>
    /// May be null. Then there is no background toggle and no pool subscriptions, and the Text row
    /// says OCR is unavailable.
    /// </summary>
    private readonly WorkerPoolService _workers;
    private readonly ExportWindowOptions _options;
    /// <summary>
    /// Restarted when a run starts and stopped in its finally. It also timestamps announcements and
    /// pace switches, so outside a run those read its last stopped value.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Captured in the constructor, so the view model must be created on the UI thread; pool,
    /// sampler and watcher callbacks return to it through BeginInvoke.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Ticks during checking, to refresh the startup text, and during a run; it is stopped in
    /// between.
    /// </summary>
    private readonly DispatcherTimer _clock;

    private ProductionExporter _exporter;
    /// <summary>
    /// The project state frozen by the latest CheckAsync. ExportAsync exports exactly this
    /// snapshot, so an edit made after the check is not exported until a new check runs.
    /// </summary>
    private ProjectSnapshot _snapshot;
    /// <summary>
    /// The pool's LastExportEngine as read at check time. The worker count, the in-process fallback
    /// flag and the metadata problem all come from it.
    /// </summary>
    private ExportEngine _engine;
    /// <summary>
    /// Set only while ExportAsync runs, so Cancel can reach the token; cleared in the finally
    /// before the using statement disposes the source.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private ExportPhase _phase;
    private ExportRunOutcome _lastRunOutcome;
    private bool _bannerIsError;
    /// <summary>
    /// Counts clock ticks within a run and is reset to zero when a run starts; both the slow-tick
    /// choice and the blink use it.
    /// </summary>
    private int _tick;

    /// <summary>The live OCR probe for the estimate on the before-the-run page.</summary>
    private OcrForecastSampler _forecastSampler;
    /// <summary>
    /// The disk-space estimate for the whole export, made during the review check; during the run
    /// ObserveFreeSpace asks it what is still to be written.
    /// </summary>
    private ExportSpaceEstimate _spaceEstimate;
    /// <summary>
    /// Watches free space on the volume's drive. It is created or reused in StartReviewChecksAsync,
    /// and disposed only when the folder changes, the folder becomes empty, or the dialog closes.
    /// </summary>
    private FreeSpaceWatcher _freeSpace;
    /// <summary>
    /// The folder _freeSpace watches, compared without regard to case so that a re-check against
    /// the same folder keeps the same watcher.
    /// </summary>
    private string _freeSpaceFolder;
    /// <summary>
    /// Either 0 or 1, changed with Interlocked because forecast and free-space events may come from
    /// other threads; 1 means a review redraw is already queued.
    /// </summary>
    private int _reviewRefreshPending;
    /// <summary>
    /// Set by Close; StartReviewChecksAsync and ExportAsync check it so nothing new starts once the
    /// window is gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The summary rows built at check time. RefreshReview derives Summary from them by replacing
    /// the Processing row and appending a free-space row; this base list is never shown as it
    /// stands.
    /// </summary>
    private IReadOnlyList<PreviewRow> _baseSummary = Array.Empty<PreviewRow>();
    private IReadOnlyList<PreviewRow> _summary = Array.Empty<PreviewRow>();
    private IReadOnlyList<string> _errors = Array.Empty<string>();
    /// <summary>
    /// Validation warnings plus the engine notes from the check. RefreshReview adds the low-space
    /// warning on top of them, and ExportAsync compares them before and after a re-check.
    /// </summary>
    private IReadOnlyList<string> _baseWarnings = Array.Empty<string>();
    private IReadOnlyList<string> _warnings = Array.Empty<string>();
    private string _banner = "";
    private string _bannerStatus = "";
    private string _checkingText = CheckingHeading;

    private bool _isBackground;
    /// <summary>
    /// Which steps the rail shows. It starts with every flag off until RailPlanFor builds the plan
    /// for a run.
    /// </summary>
    private ExportRailPlan _railPlan = new(false, false, false);
    /// <summary>
    /// Holds the current pace and the time spent in each. A new one is made for every run, and
    /// OnModeChanged switches it.
    /// </summary>
    private ExportPace _pace;
    private ExportTelemetry _telemetry;
    private EtaEstimator _eta;
    /// <summary>
    /// Collects issue counts from worker failures, memory and free space into the telemetry it was
    /// built with.
    /// </summary>
    private ExportIssueLedger _ledger;
    /// <summary>
    /// The latest ETA result, updated on every clock tick; RenderReading shows it unless a cancel
    /// is in progress.
    /// </summary>
    private EtaReading _reading = EtaReading.NotStarted;
    /// <summary>
    /// Per-job timings from the pool, refetched only on slow ticks rather than on every tick.
    /// </summary>
    private EtaJobTimings _timings = EtaJobTimings.Empty;
    private ExportOverallProgress _overall;
    /// <summary>
    /// The telemetry snapshot from the latest tick. AddModeEvent stamps events with its elapsed
    /// time, and the details page and the report read it after the run.
    /// </summary>
    private ExportTelemetrySnapshot _lastSnapshot;
    private IReadOnlyList<WorkerActivity> _activity = Array.Empty<WorkerActivity>();
    private WorkerPoolStats _stats;
    /// <summary>
    /// Decides how many issues count as fresh at each slow tick, so new issues are announced in
    /// batches; it is reset when a run starts.
    /// </summary>
    private readonly IssueAnnouncementGate _issueAnnouncements = new IssueAnnouncementGate(IssueAnnouncementInterval);
    /// <summary>
    /// Fed by monitor samples with the share taken by other programs; its note is appended to the
    /// time-left basis line.
    /// </summary>
    private readonly OtherProgramsLoad _otherPrograms = new();
    /// <summary>
    /// Written by OnProgress and read by the clock; only its CurrentItem is rendered.
    /// </summary>
    private ExportProgress _lastProgress;
    /// <summary>
    /// Stopwatch time of the latest pace switch during a run, or null once the settling wording has
    /// ended.
    /// </summary>
    private TimeSpan? _switchedAt;
    /// <summary>
    /// Set by CancelForClose, so the cancelled run goes back to Review without a re-check because
    /// the window is closing.
    /// </summary>
    private bool _closeWhenDone;
    /// <summary>
    /// Makes a stall get announced once. It is cleared when the reading leaves the Stalled state,
    /// so a later stall is announced again.
    /// </summary>
    private bool _stallAnnounced;
    /// <summary>
    /// When the text now in AnnouncementText was set; null when none is on show.
    /// </summary>
    private TimeSpan? _announcementAt;
    /// <summary>
    /// The step last announced to the stage target, so each step change is announced exactly once.
    /// </summary>
    private ExportStep? _announcedStep;
    /// <summary>
    /// How many telemetry issues have already been copied into the event log; DrainEvents adds only
    /// the issues from this index on.
    /// </summary>
    private int _issuesSeen;
    private string _stageText = "";
    private string _countText = "";
    private string _currentItem = "";
    private string _elapsedText = "";
    private string _rateText = NoRate;
    private string _rateUnit = "pp/s";
    private string _documentsText = "";
    private string _leftText = "";
    private string _leftBasis = "";
    private string _issuesText = "None so far";
    private double _progressPercent;
    private bool _isIndeterminate;
    private string _outputFolder = "";
    private string _outputFolderText = "";
    private string _modeLine = "";
    private string _modeRowText = "";
    private string _backgroundItemStatus = "";
    private string _freeSpaceRunText = "";
    private bool _isFreeSpaceLowRun;
    private double _overallProgress;
    private bool _isWorkingBlinkOn = true;
    private string _announcementText = "";
    private string _cacheText = "";
    private IReadOnlyList<ExportRailSegment> _railSegments = Array.Empty<ExportRailSegment>();
    private string _resultText = "";
    private string _resultRate = "";
    private string _resultLoadFiles = "";
    private string _volumeFolder = "";
    private string _ocrResultText = "";
    private string _lowConfidenceText = "";
    private IReadOnlyList<LowConfidencePage> _lowConfidencePages = Array.Empty<LowConfidencePage>();
    private LowConfidencePage _selectedLowConfidencePage;
    private string _ocrFailuresText = "";
    private string _ocrFailuresFile = "";
    private IReadOnlyList<OcrFailurePage> _ocrFailures = Array.Empty<OcrFailurePage>();
    private OcrFailurePage _selectedOcrFailure;
    /// <summary>
    /// Set from a successful run's result and cleared when each run starts; LogFileToOpen prefers
    /// it to the app log.
    /// </summary>
    private string _exportLogFile;

    public ExportViewModel(
        ProjectSession session,
        Func<ProductionExporter> exporterFactory,
        WorkerPoolService workers = null,
        ExportWindowOptions options = null)
    {
        _session = session;
        _exporterFactory = exporterFactory;
        _workers = workers;
        // Missing options mean the defaults, so _options is never null after this.
        _options = options ?? new ExportWindowOptions();
        // Written to the field directly, so none of the setter's mode-change work runs during
        // construction.
        _isBackground = _options.StartInBackground;
        _isDetailsExpanded = _options.DetailsExpanded;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Background priority keeps the ticks behind input and rendering work on the dispatcher.
        _clock = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _clock.Tick += (_, _) => OnClock();
        // Fills the mode row and the toggle status before the first check, using the worker count
        // the pool expects.
        RefreshModeTexts();
    }

    /// <summary>Something the window should say or announce.</summary>
    public event EventHandler<ExportAnnouncement> Announced;

    /// <summary>How the run ended, for the window to set the button result (a dialog needs one).</summary>
    public event EventHandler<ExportRunOutcome> RunEnded;

    public ExportPhase Phase
    {
        get => _phase;
        private set
        {
            // SetProperty returns false when the phase is unchanged, so assigning the same phase
            // again raises nothing.
            if (!SetProperty(ref _phase, value))
            {
                return;
            }

            // None of the flags and texts that depend on the phase store their own value, so every
            // one of them is raised here when the phase really changes.
            OnPropertyChanged(nameof(IsChecking));
            OnPropertyChanged(nameof(IsReview));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsCancelling));
            OnPropertyChanged(nameof(IsSucceeded));
            OnPropertyChanged(nameof(CanExport));
            OnPropertyChanged(nameof(CanOpenSettings));
            OnPropertyChanged(nameof(ShowsReviewActions));
            OnPropertyChanged(nameof(CloseText));
            OnPropertyChanged(nameof(CanClose));
            OnPropertyChanged(nameof(CanToggleBackground));
            OnPropertyChanged(nameof(IsBackgroundToggleVisible));
            OnPropertyChanged(nameof(IsDetailsAvailable));
            OnPropertyChanged(nameof(DetailsHeader));
            OnPropertyChanged(nameof(DetailsName));
        }
    }

    public bool IsChecking => Phase == ExportPhase.Checking;
    public bool IsReview => Phase == ExportPhase.Review;
    public bool IsBusy => Phase is ExportPhase.Running or ExportPhase.Cancelling;
    public bool IsCancelling => Phase == ExportPhase.Cancelling;
    public bool IsSucceeded => Phase == ExportPhase.Succeeded;
    /// <summary>
    /// Export needs Review, an exporter, a snapshot and valid output names. Errors block it unless
    /// the split-name boxes have been edited, because ExportAsync then commits the names and checks
    /// again before going ahead. For example, errors with unchanged names give false; errors with
    /// edited, valid names give true.
    /// </summary>
    public bool CanExport => IsReview && ((!HasErrors || OutputNamesEdited) && _exporter is not null && _snapshot is not null && OutputNamesAreValid);
    public bool CanOpenSettings => IsReview;
    public bool ShowsReviewActions => Phase is ExportPhase.Checking or ExportPhase.Review;
    /// <summary>
    /// Closing is refused only while a cancel is in progress; during Running the close button
    /// cancels instead.
    /// </summary>
    public bool CanClose => Phase != ExportPhase.Cancelling;
    public ExportRunOutcome LastRunOutcome
    {
        get => _lastRunOutcome;
        private set => SetProperty(ref _lastRunOutcome, value);
    }

    /// <summary>
    /// The close button's own text. While the window is busy it cancels the run, which says it.
    /// </summary>
    public string CloseText => Phase switch
    {
        ExportPhase.Running => "Cancel export",
        ExportPhase.Cancelling => "Cancelling…",
        ExportPhase.Succeeded => "Close",
        _ => "Cancel",
    };

    public string CheckingText
    {
        get => _checkingText;
        private set => SetProperty(ref _checkingText, value);
    }

    /// <summary>
    /// Background or at full speed. Writable during a run: the exporter changes pace at the next document
    /// boundary; the output bytes do not change.
    /// </summary>
    public bool IsBackground
    {
        get => _isBackground;
        set
        {
            // A change is refused outside Checking, Review and Running, in the in-process
            // fallback, or without a pool. SetProperty is then not called, so the field keeps its
            // old value.
            if (!CanToggleBackground || !SetProperty(ref _isBackground, value))
            {
                return;
            }

            // Only a change during Running reaches the pool and the pace; before a run it
            // refreshes the texts and the review rows.
            OnModeChanged(switchedWhileRunning: Phase == ExportPhase.Running);
        }
    }

    /// <summary>True for the in-process fallback (the worker processes couldn't start); the toggle is unavailable then.</summary>
    public bool IsInProcess => _engine?.InProcess is true;

    /// <summary>Any time before the export finishes.</summary>
    public bool CanToggleBackground => Phase is ExportPhase.Checking or ExportPhase.Review or ExportPhase.Running && !IsInProcess && _workers is not null;

    /// <summary>Not on the result page: the run is over, so switching pace has nothing left to announce.</summary>
    public bool IsBackgroundToggleVisible => Phase != ExportPhase.Succeeded;

    /// <summary>
    /// What the toggle does and what it costs: it changes how hungry the export is, never what comes out of it,
    /// so switching mid-run is safe.
    /// </summary>
    public string BackgroundToolTip => IsInProcess
        ? "The worker processes couldn't start, so the export runs inside SelsaRel, sharing the viewer's PDF engine: the background would stall page flips."
        : "Fewer workers at idle priority in Windows' Efficiency mode: other programs come first. Switch it at any time, also during a run; the output is the same. Alt+B.";

    public string BackgroundItemStatus
    {
        get => _backgroundItemStatus;
        private set => SetProperty(ref _backgroundItemStatus, value);
    }

    public string ModeChip => ExportModeText.Chip(IsBackground, IsInProcess);

    public string ModeRowText
    {
        get => _modeRowText;
        private set => SetProperty(ref _modeRowText, value);
    }

    public string ModeLine
    {
        get => _modeLine;
        private set => SetProperty(ref _modeLine, value);
    }

    /// <summary>
    /// Prefers the engine's actual worker count, then the pool's expected count, and otherwise
    /// zero.
    /// </summary>
    private int WorkerTotal => _engine?.Workers ?? _workers?.ExpectedWorkerCount ?? 0;

    private int? BackgroundLimit
    {
        get
        {
            // Uses the pool's live limit only while a run is busy in the background profile with a
            // positive limit. Otherwise it asks the pool what limit it would apply, passing at
            // least one worker so that zero workers still gives a figure.
            WorkerPoolStats stats = _stats;
            if (stats is not null && stats.ExportProfile == ExportProfile.Background && stats.ExportLimit > 0 && IsBusy)
            {
                return stats.ExportLimit;
            }

            return _workers?.BackgroundExportLimitFor(Math.Max(1, WorkerTotal));
        }
    }

    public IReadOnlyList<PreviewRow> Summary
    {
        get => _summary;
        private set
        {
            // SummaryHead and SummaryTail are cut from Summary, so they are raised whenever
            // Summary changes.
            if (SetProperty(ref _summary, value))
            {
                OnPropertyChanged(nameof(SummaryHead));
                OnPropertyChanged(nameof(SummaryTail));
            }
        }
    }

    public IReadOnlyList<string> Errors
    {
        get => _errors;
        private set
        {
            if (SetProperty(ref _errors, value))
            {
                // HasErrors, CanExport and the ready message all depend on the error list, so they
                // are raised with it.
                OnPropertyChanged(nameof(HasErrors));
                OnPropertyChanged(nameof(CanExport));
                OnPropertyChanged(nameof(IsReadyMessageVisible));
            }
        }
    }

    public bool HasErrors => Errors.Count > 0;

    public IReadOnlyList<string> Warnings
    {
        get => _warnings;
        private set
        {
            if (SetProperty(ref _warnings, value))
            {
                OnPropertyChanged(nameof(HasWarnings));
            }
        }
    }

    public bool HasWarnings => Warnings.Count > 0;
    public bool IsReadyMessageVisible => !HasErrors;

    public string Banner
    {
        get => _banner;
        private set => SetProperty(ref _banner, value);
    }

    public bool BannerIsError
    {
        get => _bannerIsError;
        private set => SetProperty(ref _bannerIsError, value);
    }

    public string BannerStatus
    {
        get => _bannerStatus;
        private set => SetProperty(ref _bannerStatus, value);
    }

    public string StageText
    {
        get => _stageText;
        private set => SetProperty(ref _stageText, value);
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        private set => SetProperty(ref _progressPercent, value);
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set => SetProperty(ref _isIndeterminate, value);
    }

    public string CountText
    {
        get => _countText;
        private set => SetProperty(ref _countText, value);
    }

    public string CurrentItem
    {
        get => _currentItem;
        private set => SetProperty(ref _currentItem, value);
    }

    public string ElapsedText
    {
        get => _elapsedText;
        private set => SetProperty(ref _elapsedText, value);
    }

    public string RateText
    {
        get => _rateText;
        private set => SetProperty(ref _rateText, value);
    }

    public string RateUnit
    {
        get => _rateUnit;
        private set => SetProperty(ref _rateUnit, value);
    }

    public string DocumentsText
    {
        get => _documentsText;
        private set => SetProperty(ref _documentsText, value);
    }

    public string LeftText
    {
        get => _leftText;
        private set => SetProperty(ref _leftText, value);
    }

    public string LeftBasis
    {
        get => _leftBasis;
        private set => SetProperty(ref _leftBasis, value);
    }

    public string IssuesText
    {
        get => _issuesText;
        private set
        {
            if (SetProperty(ref _issuesText, value))
            {
                OnPropertyChanged(nameof(IssuesName));
            }
        }
    }

    /// <summary>
    /// The accessible name for the issues line, rebuilt from IssuesText each time that text
    /// changes.
    /// </summary>
    public string IssuesName => "Issues: " + IssuesText;

    public string OutputFolder
    {
        get => _outputFolder;
        private set => SetProperty(ref _outputFolder, value);
    }

    public string OutputFolderText
    {
        get => _outputFolderText;
        private set => SetProperty(ref _outputFolderText, value);
    }

    /// <summary>During the run: one warning line about the volume's drive, or empty when there is room.</summary>
    public string FreeSpaceRunText
    {
        get => _freeSpaceRunText;
        private set => SetProperty(ref _freeSpaceRunText, value);
    }

    public bool IsFreeSpaceLowRun
    {
        get => _isFreeSpaceLowRun;
        private set => SetProperty(ref _isFreeSpaceLowRun, value);
    }

    /// <summary>Alternates with the motion setting; the window binds its Opacity to this.</summary>
    public bool IsWorkingBlinkOn
    {
        get => _isWorkingBlinkOn;
        private set => SetProperty(ref _isWorkingBlinkOn, value);
    }

    /// <summary>Shown for ten seconds.</summary>
    public string AnnouncementText
    {
        get => _announcementText;
        private set => SetProperty(ref _announcementText, value);
    }

    /// <summary>Empty outside the OCR step.</summary>
    public string CacheText
    {
        get => _cacheText;
        private set => SetProperty(ref _cacheText, value);
    }

    public double OverallProgress
    {
        get => _overallProgress;
        private set => SetProperty(ref _overallProgress, value);
    }

    public IReadOnlyList<ExportRailSegment> RailSegments
    {
        get => _railSegments;
        private set => SetProperty(ref _railSegments, value);
    }

    public string ResultText
    {
        get => _resultText;
        private set => SetProperty(ref _resultText, value);
    }

    public string ResultRate
    {
        get => _resultRate;
        private set => SetProperty(ref _resultRate, value);
    }

    public string ResultLoadFiles
    {
        get => _resultLoadFiles;
        private set => SetProperty(ref _resultLoadFiles, value);
    }

    public string VolumeFolder
    {
        get => _volumeFolder;
        private set => SetProperty(ref _volumeFolder, value);
    }

    public string OcrResultText
    {
        get => _ocrResultText;
        private set => SetProperty(ref _ocrResultText, value);
    }

    public string LowConfidenceText
    {
        get => _lowConfidenceText;
        private set => SetProperty(ref _lowConfidenceText, value);
    }

    public IReadOnlyList<LowConfidencePage> LowConfidencePages
    {
        get => _lowConfidencePages;
        private set
        {
            if (!SetProperty(ref _lowConfidencePages, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasLowConfidencePages));
            OnPropertyChanged(nameof(LowConfidenceHeader));
        }
    }

    public bool HasLowConfidencePages => LowConfidencePages.Count > 0;
    /// <summary>
    /// The count uses the current culture's grouping, for example "(1,234)".
    /// </summary>
    public string LowConfidenceHeader => "Show low-confidence pages (" + LowConfidencePages.Count.ToString("N0", CultureInfo.CurrentCulture) + ")";

    /// <summary>The page the combo box shows; the bullet button opens it in the viewer.</summary>
    public LowConfidencePage SelectedLowConfidencePage
    {
        get => _selectedLowConfidencePage;
        set
        {
            if (SetProperty(ref _selectedLowConfidencePage, value))
            {
                OnPropertyChanged(nameof(CanGoToSelectedPage));
            }
        }
    }

    /// <summary>The go-to button works only while a low-confidence page is selected.</summary>
    public bool CanGoToSelectedPage => SelectedLowConfidencePage != null;

    /// <summary>Empty when OCR failed on no page.</summary>
    public string OcrFailuresText
    {
        get => _ocrFailuresText;
        private set => SetProperty(ref _ocrFailuresText, value);
    }

    /// <summary>Where the failed pages were listed (volume + _ocr_failures.csv), or empty if that file isn't there.</summary>
    public string OcrFailuresFile
    {
        get => _ocrFailuresFile;
        private set => SetProperty(ref _ocrFailuresFile, value);
    }

    public IReadOnlyList<OcrFailurePage> OcrFailures
    {
        get => _ocrFailures;
        private set
        {
            if (!SetProperty(ref _ocrFailures, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasOcrFailures));
            OnPropertyChanged(nameof(OcrFailuresHeader));
        }
    }

    public bool HasOcrFailures => OcrFailures.Count > 0;
    public string OcrFailuresHeader => "Show pages OCR failed on (" + OcrFailures.Count.ToString("N0", CultureInfo.CurrentCulture) + ")";

    /// <summary>The page the combo box shows; the bullet button opens it in the viewer.</summary>
    public OcrFailurePage SelectedOcrFailure
    {
        get => _selectedOcrFailure;
        set
        {
            if (SetProperty(ref _selectedOcrFailure, value))
            {
                OnPropertyChanged(nameof(CanGoToSelectedFailure));
            }
        }
    }

    /// <summary>
    /// The go-to button works only while a failure is selected; ShowOcrFailures selects the first
    /// failure when there is one.
    /// </summary>
    public bool CanGoToSelectedFailure => SelectedOcrFailure != null;

    /// <summary>The log "Open log" opens: the export's own after a successful run, otherwise today's app log.</summary>
    public string LogFileToOpen =>
        IsSucceeded && _exportLogFile is { Length: > 0 } file
            ? file
            : Path.Combine(AppLog.LogFolder, "selsarel-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    /// <summary>Reads the current project and folder state without writing anything.</summary>
    public async Task CheckAsync()
    {
        // The phase changes first, so the view shows the checking state and the clock's ticks
        // refresh the startup text.
        Phase = ExportPhase.Checking;
        CheckingText = _workers?.StartupText ?? CheckingHeadingText;
        // The clock runs only so that CheckingText follows the pool's startup text while the
        // exporter and the validation are awaited.
        _clock.Start();
        try
        {
            // The factory runs on a pool thread the first time only; later checks reuse the
            // exporter.
            _exporter ??= await Task.Run(_exporterFactory);
            // Every check takes a fresh snapshot, so the review reflects edits made since the
            // previous check.
            _snapshot = _session.CreateSnapshot();
            // Replacing OutputNames unsubscribes the old boxes and raises CanExport and the
            // summary split.
            OutputNames = BuildOutputNames(_snapshot);
            // The engine is whatever the pool last used; it is null without a pool.
            _engine = _workers?.LastExportEngine;
            if (IsInProcess)
            {
                // The in-process fallback has no background pace, so the pace is forced to full
                // speed. The field is set directly because the setter refuses changes when the
                // engine is in-process.
                _isBackground = false;
            }

            // Raised even when the pace is unchanged, because the newly read engine may have
            // changed the worker count and the in-process state that the mode texts use.
            RaiseModeChanged();
            OnPropertyChanged(nameof(CanToggleBackground));
            OnPropertyChanged(nameof(IsInProcess));
            OnPropertyChanged(nameof(BackgroundToolTip));

            var engine = _engine;
            // Kept as the base that RefreshReview rebuilds Summary from each time the forecast or
            // the free space changes.
            _baseSummary = BuildSummary(_snapshot, _workers, engine);
            // Copied to locals so the pool-thread lambda below works on this check's exporter and
            // snapshot, not on fields a later call may replace.
            var exporter = _exporter;
            var snapshot = _snapshot;
            ExportValidationResult validation = await Task.Run(() => exporter.Validate(snapshot));
            Errors = Describe(validation.Errors);
            var warnings = Describe(validation.Warnings);
            if (engine is not null && engine.InProcess)
            {
                // The fallback note goes first, so it leads the warning list.
                warnings = warnings.Prepend(
                    "The worker processes couldn't start (" + engine.FallbackReason + "): the export runs inside SelsaRel, one document at a time, without OCR. The log has details (Help › Open log folder).").ToList();
            }

            var metadataProblem = engine?.MetadataProblem;
            // The metadata warning applies only when source metadata would be kept; missing
            // metadata settings count as keeping it.
            if (metadataProblem is not null && (snapshot.Project.Export.Metadata?.RetainSourceMetadata ?? true))
            {
                warnings = warnings.Append(
                    "Source PDF metadata can't be read (" + metadataProblem + "): produced PDFs carry none, and metadata fields in the load files are empty.").ToList();
            }

            _baseWarnings = warnings;
            // The forecast and the free-space watcher start before the first RefreshReview, so
            // their rows can appear in it.
            await StartReviewChecksAsync(snapshot, engine);
            RefreshReview();
        }
        catch (Exception exception)
        {
            // Any failure becomes a single error line with no warnings; the dialog still moves to
            // Review below, so the user sees the message.
            Errors = new[] { "The export couldn't be checked: " + exception.Message };
            _baseWarnings = Array.Empty<string>();
            Warnings = _baseWarnings;
        }

        // Reached after success and failure alike: the clock stops and the phase moves to Review.
        _clock.Stop();
        Phase = ExportPhase.Review;
    }

    public async Task ExportAsync()
    {
        if (!CanExport)
        {
            return;
        }

        var names = OutputNames;
        // Edited split-name boxes are committed first. If committing changed the project, the
        // settings are checked again and the run goes ahead only if it is still allowed.
        if (names is not null && names.IsChanged && CommitOutputNames())
        {
            // The warnings seen before the commit, kept to find warnings that the new names bring
            // in.
            var warningsSeen = _baseWarnings;
            await CheckAsync();
            if (!CanExport)
            {
                return;
            }

            // An ordinal comparison finds warning texts not shown before. Any such text stops the
            // run with an announcement, so the new warnings are read before Export is pressed
            // again.
            if (_baseWarnings.Except(warningsSeen, StringComparer.Ordinal).Any())
            {
                Announce(ExportAnnouncementTarget.Announcement, NewWarningsText, assertive: true);
                return;
            }
        }

        // Errors that remain, with unedited names or after the re-check, still block the run.
        if (HasErrors)
        {
            return;
        }

        var exporter = _exporter;
        var snapshot = _snapshot;
        // Worked out before the run, so the cancel banner and the log line name the folder this
        // snapshot writes to.
        var volumeFolder = VolumeFolderOf(snapshot);
        _closeWhenDone = false;
        // The review's OCR probe stops before the run starts; its last estimate seeds the ETA and
        // the overall progress.
        _forecastSampler?.Stop();
        var forecast = _forecastSampler?.Current;

        // Unthrottled updates would redraw the view mid-export, making the worker results the exporter is
        // awaiting queue up behind it and starve the job pipeline, so the export would stop progressing.
        var progress = new ThrottledProgress(new Progress<ExportProgress>(OnProgress));
        // The using statement disposes the source when ExportAsync returns; the finally clears
        // _cancellation first, so a later Cancel finds null.
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        var token = cancellation.Token;
        // The in-process fallback always starts at full speed, whatever the toggle says.
        var startInBackground = IsBackground && !IsInProcess;
        // These defaults assume failure. Only the success path changes them, so any exception ends
        // with a re-check, a Failed outcome and a failure log line.
        var recheck = true;
        var outcome = ExportRunOutcome.Failed;
        var logOutcome = "Export failed.";
        IDisposable run = null;
        try
        {
            _pace = new ExportPace(startInBackground ? ExportPaceMode.Background : ExportPaceMode.FullSpeed);
            _telemetry = new ExportTelemetry(_pace);
            // Plans the ETA from the snapshot and the engine's worker count, which is zero when no
            // engine is known.
            var plan = EtaPlan.For(snapshot, _engine?.Workers ?? 0);
            _eta = new EtaEstimator(plan, null) { Forecast = forecast };
            _ledger = new ExportIssueLedger(_telemetry);
            _railPlan = RailPlanFor(snapshot, _engine);
            // The share of pages expected to need OCR, from the forecast; for example, 300 OCR
            // pages out of 1,200 gives 0.25. It stays null without an estimate or with no pages.
            double? postFactor = forecast is { HasEstimate: true, Pages: > 0 } forecastFor ? (double)forecastFor.OcrPages / forecastFor.Pages : null;
            _overall = new ExportOverallProgress(_railPlan, postFactor);
            // Builds a new event log and view and resets the details page before any event can be
            // added to them.
            StartDetailsRun();

            Banner = "";
            ResetProgress(snapshot, volumeFolder);
            if (!IsInProcess)
            {
                // The pool's profile follows the starting pace; the in-process fallback has no
                // pool profile to set.
                _workers?.SetExportProfile(startInBackground ? ExportProfile.Background : ExportProfile.FullSpeed);
            }

            // Subscribed before the run, so worker failures during it reach the ledger; the
            // finally unsubscribes.
            SubscribeToPool();
            // The phase becomes Running before the clock starts, because OnClock and OnProgress
            // ignore everything unless the phase is busy.
            Phase = ExportPhase.Running;
            _stopwatch.Restart();
            _tick = 0;
            _clock.Start();
            StartMonitor();
            AppLog.Info("Export started (" + (startInBackground ? "in the background" : "at full speed") + "): " + volumeFolder);

            // Null without a pool; disposed in the finally whatever the outcome.
            run = _workers?.BeginExportRun();
            // Copied to a local so the pool-thread lambda keeps this run's telemetry even if the
            // field is replaced.
            var telemetry = _telemetry;
            // The exporter runs on a pool thread. Progress<T> was created on the UI thread, so its
            // reports are posted back there, through the throttle, to OnProgress.
            ExportResult result = await Task.Run(() => exporter.ExportAsync(snapshot, progress, telemetry, token));
            // LowConfidencePagesOf pairs the result's page ids with their indexes before the
            // result page is filled.
            ShowResult(result, snapshot, LowConfidencePagesOf(result));
            _exportLogFile = result.LogFile;
            outcome = ExportRunOutcome.Succeeded;
            logOutcome = "Export complete: " + ResultText;
            // A successful run is not checked again: the result page stays on show.
            recheck = false;
        }
        catch (OperationCanceledException)
        {
            // A cancelled run keeps the files it has already written, and the banner says where
            // they are.
            SetBanner(
                $"Export cancelled after {DisplayFormat.Elapsed(_stopwatch.Elapsed)}. " +
                $"Files already written stay in {volumeFolder}.",
                "Cancelled",
                isError: false);
            outcome = ExportRunOutcome.Cancelled;
            logOutcome = "Export cancelled.";
        }
        catch (ExportValidationException exception)
        {
            // A validation failure during the run shows the exception's own message without a
            // prefix.
            SetBanner(exception.Message, "Failed", isError: true);
            logOutcome = "Export failed: " + exception.Message;
        }
        catch (Exception exception)
        {
            SetBanner("The export failed: " + exception.Message, "Failed", isError: true);
            logOutcome = "Export failed: " + exception.Message;
        }
        finally
        {
            // Always restores the FullSpeed profile, drops the pool subscriptions and releases the
            // run, whatever the outcome.
            _workers?.SetExportProfile(ExportProfile.FullSpeed);
            UnsubscribeFromPool();
            _stopwatch.Stop();
            _clock.Stop();
            IsIndeterminate = false;
            _cancellation = null;
            run?.Dispose();
        }

        // The monitor stops before FinishRun, so the last sample is fixed when FinishRun takes the
        // final telemetry snapshot and freezes the details page.
        StopMonitor();
        FinishRun(outcome);
        LastRunOutcome = outcome;
        // Announced assertively, so a screen reader interrupts to give the outcome.
        Announce(ExportAnnouncementTarget.Announcement, logOutcome, assertive: true);
        // RunEnded fires before the phase changes to Succeeded, so listeners see the outcome while
        // the phase is still Running or Cancelling.
        RunEnded?.Invoke(this, outcome);
        if (outcome == ExportRunOutcome.Succeeded)
        {
            Phase = ExportPhase.Succeeded;
        }

        // A successful run stays on the result page; cancelled and failed runs go on to the
        // re-check below.
        if (!recheck)
        {
            return;
        }

        // A cancellation caused by closing does not get re-read: nothing will be here to show it.
        if (_closeWhenDone || _closed)
        {
            // Back to Review without a re-check, so the phase no longer counts as busy while the
            // window closes.
            Phase = ExportPhase.Review;
            return;
        }

        // Re-read the settings and the folder: the folder may have gained volumes during the run.
        await CheckAsync();
    }

    public void Cancel()
    {
        // Only a running export can be cancelled; a second call while cancelling does nothing.
        if (Phase != ExportPhase.Running)
        {
            return;
        }

        // Cancelling disables Close and redraws the time-left line with the stopping text at once
        // instead of on the next tick.
        Phase = ExportPhase.Cancelling;
        StageText = "Cancelling…";
        Announce(ExportAnnouncementTarget.Stage, StageText);
        RenderReading();
        try
        {
            // The finally makes sure the pool gets the FullSpeed profile request even if Cancel
            // throws from a registered callback.
            _cancellation?.Cancel();
        }
        finally
        {
            _workers?.RequestExportProfile(ExportProfile.FullSpeed);
        }
    }

    /// <summary>The export dialog's own close path: cancel the run, then close when it has stopped.</summary>
    public void CancelForClose()
    {
        // The flag makes ExportAsync skip its re-check once the cancelled run has stopped.
        _closeWhenDone = true;
        Cancel();
    }

    public void Close()
    {
        // Typed output names are committed only when no run is going.
        if (!IsBusy)
        {
            CommitOutputNames();
        }

        // Set before the cleanup, so a StartReviewChecksAsync still awaiting its pool work stops
        // its new sampler when it resumes.
        _closed = true;
        _forecastSampler?.Stop();
        // The watcher is disposed and dropped, so free-space events no longer schedule review
        // redraws.
        _freeSpace?.Dispose();
        _freeSpace = null;
        _clock.Stop();
        StopMonitor();
    }

    private async Task StartReviewChecksAsync(ProjectSnapshot snapshot, ExportEngine engine)
    {
        // The previous sampler is stopped and unsubscribed before a new one replaces it, so its
        // events no longer reach this view model.
        _forecastSampler?.Stop();
        _forecastSampler?.Changed -= OnForecastChanged;
        var workers = _workers;
        var session = _session;
        // Read on the UI thread before the lambda, like the pool and the session copied above.
        var textExported = snapshot.Project.Export.ExportText;
        (OcrForecastSampler forecast, ExportSpaceEstimate estimate) = await Task.Run(() =>
        {
            // Background OCR results the pool already holds feed the sampler; in-process engines
            // get no probe.
            var states = workers?.SnapshotBackgroundOcrStates(session);
            var probe = engine is { InProcess: true } ? null : workers?.CreateOcrSampleProbe();
            // Both the sampler start and the space estimate run off the UI thread.
            return (OcrForecastSampler.Start(snapshot, states, probe), ExportSpaceEstimate.For(snapshot, textExported));
        });
        _forecastSampler = forecast;
        _spaceEstimate = estimate;
        // Close may have run during the await. Then the new sampler is stopped, and nothing is
        // subscribed or watched.
        if (_closed)
        {
            forecast.Stop();
            return;
        }

        forecast.Changed += OnForecastChanged;
        var volume = VolumeFolderOf(snapshot);
        // No output folder means nothing to watch: the watcher is dropped, and RefreshReview then
        // adds no free-space row.
        if (volume.Length == 0)
        {
            _freeSpace?.Dispose();
            _freeSpace = null;
            _freeSpaceFolder = null;
        }
        else if (_freeSpace is null || !string.Equals(_freeSpaceFolder, volume, StringComparison.OrdinalIgnoreCase))
        {
            _freeSpace?.Dispose();
            _freeSpaceFolder = volume;
            _freeSpace = new FreeSpaceWatcher(volume);
            _freeSpace.Changed += OnFreeSpaceChanged;
        }
        else
        {
            // Same folder as before: the watcher is kept and asked for a fresh reading.
            _freeSpace.CheckNow();
        }
    }

    private void OnForecastChanged(object sender, EventArgs e) => ScheduleReviewRefresh();

    private void OnFreeSpaceChanged(object sender, EventArgs e) => ScheduleReviewRefresh();

    /// <summary>Coalesces a burst of sample updates and folder events into one redraw of the page.</summary>
    private void ScheduleReviewRefresh()
    {
        // The first event of a burst sets the flag and queues one redraw; later events find 1 and
        // return at once.
        if (Interlocked.Exchange(ref _reviewRefreshPending, 1) != 0)
        {
            return;
        }

        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Cleared before the redraw, so an event that arrives during RefreshReview queues
            // another redraw instead of being lost.
            Interlocked.Exchange(ref _reviewRefreshPending, 0);
            // During a run or on the result page the review isn't shown, so the redraw is skipped.
            if (Phase is ExportPhase.Checking or ExportPhase.Review)
            {
                RefreshReview();
            }
        }));
    }

    /// <summary>Rebuilds the Processing row with the live OCR estimate before it, and appends the free-space row.</summary>
    private void RefreshReview()
    {
        // Room for the base rows plus the OCR forecast row and the free-space row.
        var rows = new List<PreviewRow>(_baseSummary.Count + 2);
        foreach (var row in _baseSummary)
        {
            // The Processing row is rebuilt each time so it follows the pace toggle, and the live
            // OCR forecast row goes just before it when OCR may run.
            if (row.Label == "Processing")
            {
                var forecast = _forecastSampler?.Current;
                if (forecast is not null && IsOcrPlanned())
                {
                    rows.Add(new PreviewRow("OCR", forecast.Describe()));
                }

                rows.Add(new PreviewRow("Processing", ProcessingText()));
            }
            else
            {
                rows.Add(row);
            }
        }

        var warnings = _baseWarnings;
        // Needs both the estimate and the watcher. The verdict is then appended as a row, and a
        // low verdict also becomes a warning.
        if (_spaceEstimate is { } estimate && _freeSpace is { } watcher)
        {
            var verdict = FreeSpaceCheck.Before(watcher.Current, estimate);
            rows.Add(new PreviewRow("Free space", verdict.Text));
            if (verdict.IsLow)
            {
                warnings = warnings.Append(verdict.Text + " The export carries on.").ToList();
            }
        }

        // Compared item by item, so an unchanged review keeps the same list and its bindings are
        // not refreshed on every sample.
        if (!rows.SequenceEqual(Summary))
        {
            Summary = rows;
        }

        if (!warnings.SequenceEqual(Warnings))
        {
            Warnings = warnings;
        }
    }

    private bool IsOcrPlanned()
    {
        var export = _snapshot?.Project.Export;
        // OCR may run only when text is exported and the text source is not text-layer-only;
        // missing OCR settings mean the defaults.
        return export is { ExportText: true } && (export.Ocr ?? new OcrSettings()).Source != TextSource.TextLayerOnly;
    }

    private string ProcessingText()
    {
        var engine = _engine;
        if (engine is null)
        {
            return "";
        }

        if (engine.InProcess)
        {
            return DescribeProcessing(engine, _workers);
        }

        // The pool's description of the export workers when there is a pool, otherwise the static
        // description for that count.
        var workers = _workers?.DescribeExportWorkers(engine.Workers) ?? WorkerPoolService.DescribeWorkers(engine.Workers);
        // The efficiency-core count is passed only for a hybrid processor topology, otherwise
        // zero.
        var efficiencyCores = _workers?.Topology?.IsHybrid == true ? _workers.Topology.EfficiencyCores : 0;
        return ExportModeText.ProcessingRow(
            IsBackground,
            workers,
            engine.Workers,
            _workers?.BackgroundExportLimitFor(engine.Workers),
            efficiencyCores);
    }

    private void OnModeChanged(bool switchedWhileRunning)
    {
        RaiseModeChanged();
        // The Processing row and the estimate already on the page reflect the new pace at once.
        if (Phase is ExportPhase.Checking or ExportPhase.Review)
        {
            // The Processing row and the estimate already on the page answer the change too; otherwise they
            // stayed at the old pace's numbers until the next full check.
            RefreshReview();
        }

        if (!switchedWhileRunning)
        {
            return;
        }

        var profile = IsBackground ? ExportProfile.Background : ExportProfile.FullSpeed;
        // Asks the pool for the new profile; the pace switch and the ETA restart follow on this
        // thread.
        _workers?.RequestExportProfile(profile);
        _pace?.Switch(IsBackground ? ExportPaceMode.Background : ExportPaceMode.FullSpeed);
        // The rate should describe the new pace: drop the samples from the old one.
        _eta?.RestartRateWindow(EtaRestartReason.ModeSwitch);
        // Starts the settling window that RenderCard checks against SwitchMinimum and SettleLimit.
        _switchedAt = _stopwatch.Elapsed;
        var text = IsBackground ? "Switched to the background" : "Switched to full speed";
        // Recorded in the run's event log and in the app log.
        AddModeEvent(text);
        AppLog.Info("Export " + text.ToLowerInvariant());
        ModeLine = ExportModeText.Switching(IsBackground);
        Announce(ExportAnnouncementTarget.Announcement, ExportModeText.Switching(IsBackground));
    }

    private void RaiseModeChanged()
    {
        OnPropertyChanged(nameof(IsBackground));
        OnPropertyChanged(nameof(ModeChip));
        RefreshModeTexts();
    }

    private void RefreshModeTexts()
    {
        // Both texts use the current worker total and background limit; the slow tick calls this
        // again so they follow the live pool.
        ModeRowText = ExportModeText.ModeRow(IsBackground, WorkerTotal, BackgroundLimit, IsInProcess);
        BackgroundItemStatus = ExportModeText.ToggleStatus(IsBackground, WorkerTotal, BackgroundLimit);
    }

    private void SubscribeToPool()
    {
        if (_workers is null)
        {
            return;
        }

        // Handlers are added only during a run, and UnsubscribeFromPool in ExportAsync's finally
        // removes them.
        _workers.Failed += OnWorkerFailed;
        _workers.Retrying += OnWorkerRetrying;
        _workers.SystemResumed += OnSystemResumed;
    }

    private void UnsubscribeFromPool()
    {
        if (_workers is null)
        {
            return;
        }

        _workers.Failed -= OnWorkerFailed;
        _workers.Retrying -= OnWorkerRetrying;
        _workers.SystemResumed -= OnSystemResumed;
    }

    // Pool threads: failures feed the issue counts, and retries of export jobs go to the events list
    // (a preview's retry is the preview's business).
    private void OnWorkerFailed(object sender, WorkerFailure failure) => _ledger?.OnWorkerFailure(failure);

    private void OnWorkerRetrying(object sender, WorkerFailure failure)
    {
        // Only Export-priority jobs, the export's own, are listed.
        if (failure.Priority != JobPriority.Export)
        {
            return;
        }

        // Names the file and the 1-based page when they are known; for example, source page index
        // 4 of scan.pdf reads " on scan.pdf page 5".
        var suffix = failure.SourcePath is null
            ? ""
            : " on " + Path.GetFileName(failure.SourcePath) + (failure.SourcePageIndex is { } index ? " page " + (index + 1).ToString("N0", CultureInfo.CurrentCulture) : "");
        var text = "A worker process crashed or hung" + suffix + "; the job is retried in a fresh one";
        // The event arrives on a pool thread; the event log is changed only on the dispatcher, and
        // only while the run is still busy.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (IsBusy)
            {
                AddModeEvent(text, ExportLogKind.Milestone);
            }
        }));
    }

    private void OnSystemResumed(object sender, EventArgs e)
    {
        // Asleep: the machine was not working on this export, so the window it measured no longer describes it.
        _eta?.RestartRateWindow(EtaRestartReason.Resume);
        // The log entry is added on the dispatcher and dropped if the run has already ended.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
            () =>
            {
                if (IsBusy)
                {
                    AddModeEvent("Resumed from sleep: re-estimating the time left");
                }
            }));
    }

    /// <summary>Runs off the engine thread: only the latest value is read, on the clock.</summary>
    private void OnProgress(ExportProgress value)
    {
        // Reports that arrive after the run has ended are dropped.
        if (!IsBusy)
        {
            return;
        }

        _lastProgress = value;
    }

    private void OnClock()
    {
        if (Phase == ExportPhase.Checking)
        {
            // CheckAsync is still awaiting startup, so the stopwatch below is not running yet.
            CheckingText = _workers?.StartupText ?? CheckingHeadingText;
            return;
        }

        // Outside a run, or before telemetry exists, a tick does nothing.
        if (!IsBusy || _telemetry is not { } telemetry)
        {
            return;
        }

        // _tick is read before it is incremented, so ticks 0, 4, 8 and so on are slow, starting
        // with a run's first tick.
        var slowTick = _tick++ % SlowTickEvery == 0;
        var now = _stopwatch.Elapsed;
        // One snapshot per tick is shared by the ETA, the card, the events and the overall
        // progress, so they all agree.
        var snapshot = telemetry.Snapshot();
        _lastSnapshot = snapshot;
        _stats = _workers?.PoolStats;
        _activity = _workers?.GetActivity() ?? Array.Empty<WorkerActivity>();
        if (slowTick && _workers is { } pool)
        {
            // Job timings depend on the pace, so they are fetched for the current mode.
            _timings = EtaJobTimings.From(pool.GetJobTimings, IsBackground);
        }

        if (_eta is not null)
        {
            // The ETA gets this tick's snapshot, pool stats, activity and timings; while
            // cancelling, RenderReading shows the stopping text instead of the result.
            _reading = _eta.Update(new EtaInput
            {
                Telemetry = snapshot,
                Pool = _stats,
                Activity = _activity,
                JobTimings = _timings,
                Cancelling = Phase == ExportPhase.Cancelling,
            });
        }

        RenderCard(snapshot, now);
        // The working dot blinks every other tick while animations are enabled.
        if (_tick % 2 == 0)
        {
            // With animations off the dot stays on; with them on it flips on every other tick, so
            // every 500 ms.
            IsWorkingBlinkOn = !AnimationsEnabled || !IsWorkingBlinkOn;
        }

        // One tick in SlowTickEvery does the slower bookkeeping.
        if (!slowTick)
        {
            return;
        }

        RefreshModeTexts();
        _ledger?.Poll(false);
        ObserveFreeSpace(snapshot);
        DrainEvents(telemetry, snapshot);
        AnnounceChanges(snapshot, now);
        if (_overall is { } overall)
        {
            // The overall bar moves only on slow ticks, once a second.
            OverallProgress = overall.Update(snapshot);
        }

        // An announcement older than ten seconds is cleared from the strip.
        if (_announcementAt is { } announcedAt && now - announcedAt > AnnouncementShown)
        {
            AnnouncementText = "";
            _announcementAt = null;
        }

        // Refreshes the vitals, and the rest of the details page when it is expanded, once a
        // second.
        RefreshDetails();
    }

    /// <summary>Queried per tick, not cached once: the setting is programmatically changeable.</summary>
    private static bool AnimationsEnabled => SystemParameters.ClientAreaAnimation;

    private void RenderCard(ExportTelemetrySnapshot snapshot, TimeSpan now)
    {
        // Prefers the telemetry's own elapsed time and uses the stopwatch before the telemetry has
        // any.
        ElapsedText = DisplayFormat.Elapsed(snapshot.Elapsed > TimeSpan.Zero ? snapshot.Elapsed : now);
        RailSegments = RailChanged(ExportStepRail.Build(_railPlan, snapshot));

        // While cancelling, Cancel owns the stage text, so the step name is not written back over
        // it.
        if (Phase != ExportPhase.Cancelling)
        {
            StageText = snapshot.Step is { } stageStep ? StageName(stageStep, snapshot) : "Starting…";
            // Each step change is announced once; a null step is recorded but not announced.
            if (snapshot.Step != _announcedStep)
            {
                _announcedStep = snapshot.Step;
                if (snapshot.Step is not null)
                {
                    Announce(ExportAnnouncementTarget.Stage, StageText);
                }
            }
        }

        if (snapshot.Step is { } step)
        {
            // For example, 1,200 of 4,800 pages while writing PDFs gives 25 % and "1,200 / 4,800
            // pp".
            var (done, count) = snapshot.Progress(step);
            // Items with no meaningful count stay indeterminate; so does a one-item combined PDF or portfolio.
            var meaningful = step is not (ExportStep.Check or ExportStep.Finishing) &&
                             count > 0 &&
                             (step is not (ExportStep.Combine or ExportStep.Portfolio) || count > 1);
            IsIndeterminate = !meaningful;
            // done is capped at count, so the bar never goes past 100 %.
            ProgressPercent = meaningful ? 100.0 * Math.Min(done, count) / count : 0;
            CountText = !meaningful
                ? ""
                : step switch
                {
                    ExportStep.Sources => $"{done:N0} / {count:N0} {(count == 1 ? "source" : "sources")}",
                    ExportStep.Text or ExportStep.Pdfs => $"{done:N0} / {count:N0} {(count == 1 ? "p" : "pp")}",
                    _ => $"{done:N0} / {count:N0} {(count == 1 ? "doc" : "docs")}",
                };
        }

        // Empty while the telemetry knows no documents, otherwise for example "120 / 480 docs".
        DocumentsText = snapshot.Documents > 0 ? $"{snapshot.DocumentsDone:N0} / {snapshot.Documents:N0} docs" : "";
        // Only the latest progress report's item is shown; the reports in between are never
        // rendered.
        CurrentItem = _lastProgress.CurrentItem ?? "";
        // The cache line shows only during the OCR step.
        CacheText = snapshot.Step == ExportStep.Text ? DescribeCacheUse(snapshot) : "";

        IssuesText = snapshot.IssueCounts.Describe();
        RenderReading();

        // The settling wording is dropped as soon as the new pool's telemetry contradicts it.
        var settling = _switchedAt is { } switchedAt &&
                       (now - switchedAt < SwitchMinimum ||
                        now - switchedAt < SettleLimit && ExportModeText.IsSettling(IsBackground, _stats, _activity));
        if (!settling)
        {
            // Once settling ends it stays ended until the next switch sets _switchedAt again.
            _switchedAt = null;
        }

        ModeLine = IsInProcess
            ? "Inside SelsaRel · one document at a time"
            : ExportModeText.ModeLine(IsBackground, WorkerTotal, _stats, _activity, settling);
    }

    private void RenderReading()
    {
        var cancelling = Phase == ExportPhase.Cancelling;
        // Rate, label and bar stay in sync on every tick: unchanged values cost one property store (no repaint).
        var reading = cancelling ? new EtaReading { State = EtaState.Cancelling, Text = "Stopping… workers stop within a few seconds" } : _reading;
        LeftText = reading.Text;
        // Before the plan has enough data the basis is the OCR forecast's statement of it; once the plan reads,
        // the plan's own line replaces it.
        var basis = reading.Basis ?? (_railPlan.MayOcr ? _eta?.Forecast?.Describe() ?? "" : null) ?? "";
        // The note on other programs' load is left out while cancelling.
        LeftBasis = OtherProgramsLoad.Append(basis, cancelling ? null : _otherPrograms.Note());
        RateUnit = reading.RateUnit;
        // Without an items-per-second value the rate shows the dash.
        RateText = reading.ItemsPerSecond is { } itemsPerSecond ? DisplayFormat.Rate(itemsPerSecond) : NoRate;
    }

    /// <summary>Keeps the current list when the rail is unchanged, so the card re-binds only when it really changes.</summary>
    private IReadOnlyList<ExportRailSegment> RailChanged(IReadOnlyList<ExportRailSegment> rail) =>
        rail.SequenceEqual(RailSegments) ? RailSegments : rail;

    private void ObserveFreeSpace(ExportTelemetrySnapshot snapshot)
    {
        // Needs both the watcher and the estimate; without a folder or an estimate the run shows
        // no free-space warning.
        if (_freeSpace is not { } watcher || _spaceEstimate is not { } estimate)
        {
            return;
        }

        var reading = watcher.Current;
        // What is still to be written, given the progress so far, is compared with the drive's
        // current free space.
        var remaining = estimate.RemainingAfter(snapshot);
        // The ledger gets the same reading, so low space can also count as an issue.
        _ledger?.ObserveFreeSpace(reading, remaining);
        var verdict = FreeSpaceCheck.During(reading, remaining);
        IsFreeSpaceLowRun = verdict.IsLow;
        // The warning line is filled only for a low verdict and emptied otherwise.
        FreeSpaceRunText = verdict.IsLow ? verdict.Text + " The export carries on." : "";

        // The card's Free space row stays true for the whole run.
        _diskText = verdict.Text;
    }

    /// <summary>Announces new issues in batches, and a stall once.</summary>
    private void AnnounceChanges(ExportTelemetrySnapshot snapshot, TimeSpan now)
    {
        // The gate decides how many issues count as fresh right now; zero means nothing to
        // announce on this tick.
        var fresh = _issueAnnouncements.Observe(snapshot.Issues, now);
        if (fresh > 0)
        {
            Announce(ExportAnnouncementTarget.Announcement, DisplayFormat.Count(fresh, "new issue", "new issues") + ": " + snapshot.IssueCounts.Describe());
        }

        // A stall is announced with the estimator's own text, once until the reading recovers.
        if (_reading.State == EtaState.Stalled)
        {
            if (!_stallAnnounced)
            {
                _stallAnnounced = true;
                Announce(ExportAnnouncementTarget.Announcement, _reading.Text);
            }
        }
        else
        {
            _stallAnnounced = false;
        }
    }

    public void ShowNote(string text)
    {
        // Blank text is ignored, so it never replaces a current announcement with nothing.
        if (!string.IsNullOrWhiteSpace(text))
        {
            Announce(ExportAnnouncementTarget.Announcement, text);
        }
    }

    private void Announce(ExportAnnouncementTarget target, string text, bool assertive = false)
    {
        // Only Announcement-target texts appear in the strip and expire; Stage texts go only to
        // the Announced event.
        if (target == ExportAnnouncementTarget.Announcement)
        {
            AnnouncementText = text;
            _announcementAt = _stopwatch.Elapsed;
        }

        Announced?.Invoke(this, new ExportAnnouncement(target, text, assertive));
    }

    /// <summary>Built from the snapshot's integers, so it is measurable without a running pool.</summary>
    private static string DescribeCacheUse(ExportTelemetrySnapshot snapshot)
    {
        // Pages OCR has finished with, whether done or failed; zero means there is nothing to
        // report yet.
        var pages = snapshot.OcrDone + snapshot.OcrFailed;
        if (pages == 0)
        {
            return "";
        }

        // Cache hits are capped at the pages finished. For example, 40 done, 2 failed and 30 from
        // the cache give "30 of the 42 pages".
        var fromCache = Math.Min(snapshot.OcrFromCache, pages);
        var failed = snapshot.OcrFailed > 0 ? " OCR failed on " + DisplayFormat.Count(snapshot.OcrFailed, "page", "pages") + " so far." : "";
        return $"From the OCR cache: {fromCache:N0} of the {DisplayFormat.Count(pages, "page", "pages")} OCR'd so far; " +
            "the rest are recognised now." + failed;
    }

    private void ResetProgress(ProjectSnapshot snapshot, string volumeFolder)
    {
        // Every run-level field and card text goes back to its starting value, so nothing from an
        // earlier run shows in this one.
        _lastProgress = default;
        _lastSnapshot = null;
        _reading = EtaReading.NotStarted;
        _timings = EtaJobTimings.Empty;
        _stats = null;
        _activity = Array.Empty<WorkerActivity>();
        _switchedAt = null;
        _issueAnnouncements.Reset();
        _otherPrograms.Reset();
        _stallAnnounced = false;
        _announcedStep = null;
        _issuesSeen = 0;
        _exportLogFile = null;
        RateText = NoRate;
        RateUnit = "pp/s";
        StageText = "Starting…";
        ProgressPercent = 0;
        IsIndeterminate = true;
        CountText = "";
        CurrentItem = "";
        ElapsedText = "";
        LeftText = EtaReading.NotStarted.Text;
        LeftBasis = "";
        CacheText = "";
        IssuesText = "None so far";
        // The document count comes from the snapshot's index, since the telemetry has none yet.
        DocumentsText = snapshot.Index.Documents.Count > 0 ? $"0 / {snapshot.Index.Documents.Count:N0} docs" : "";
        OutputFolder = volumeFolder;
        // The folder is trimmed in the middle to 72 characters for display; OutputFolder keeps the
        // full path.
        OutputFolderText = ExportModeText.TrimMiddle(volumeFolder, 72);
        FreeSpaceRunText = "";
        IsFreeSpaceLowRun = false;
        IsWorkingBlinkOn = true;
        AnnouncementText = "";
        _announcementAt = null;
        OverallProgress = 0;
        // The rail starts from the plan with no snapshot, so every planned step shows as not
        // started.
        RailSegments = ExportStepRail.Build(_railPlan, null);
        ModeLine = IsInProcess ? "Inside SelsaRel · one document at a time" : "";
    }

    private void ShowResult(ExportResult result, ProjectSnapshot snapshot, IReadOnlyList<LowConfidencePage> lowConfidence)
    {
        VolumeFolder = result.VolumeFolder;
        // Time spent at background pace goes into the headline's suffix; without a pace the suffix
        // is empty.
        var suffix = _pace is not null ? ExportModeText.ResultSuffix(_pace.TimeIn(ExportPaceMode.Background)) : "";
        ResultText =
            $"Exported {DisplayFormat.Count(result.DocumentCount, "document", "documents")} " +
            $"({DisplayFormat.Count(result.FamilyCount, "family", "families")}, {DisplayFormat.Count(result.PageCount, "page", "pages")}) " +
            $"in {DisplayFormat.Elapsed(result.Elapsed)}{suffix}.";
        // Pages per second over the whole run, for example 3,000 pages in 150 s gives 20; empty
        // with zero pages or zero time, so there is no division by zero.
        ResultRate = result.PageCount > 0 && result.Elapsed.TotalSeconds > 0
            ? DisplayFormat.Rate(result.PageCount / result.Elapsed.TotalSeconds)
            : "";
        ResultLoadFiles = result.LoadFiles.Count == 0
            ? "No load files were written."
            : "Load files: " + string.Join(", ", result.LoadFiles.Select(Path.GetFileName));

        // Emptied first; only split-name results fill it below.
        ResultOutputs = Array.Empty<string>();

        // Split-name results replace the headline and the load-file line with their own counts and
        // folders.
        if (IsSplitNameSnapshot(snapshot))
        {
            ShowSplitNameResult(result, suffix);
        }

        OcrResultText = DescribeTextResult(result, snapshot.Project.Export);

        LowConfidencePages = lowConfidence;
        SelectedLowConfidencePage = lowConfidence.FirstOrDefault();
        LowConfidenceText = lowConfidence.Count == 0
            ? ""
            : $"{DisplayFormat.Count(lowConfidence.Count, "OCR'd page has", "OCR'd pages have")} low confidence (below {(snapshot.Project.Export.Ocr ?? new OcrSettings()).LowConfidenceThreshold}): " +
              string.Join(", ", lowConfidence.Take(LowConfidenceIdsInText).Select(p => p.PageId)) +
              (lowConfidence.Count > LowConfidenceIdsInText ? ", …" : "") +
              ". The export log lists them too.";

        ShowOcrFailures(result, snapshot.Project.Export);
        // A successful result clears the errors and replaces the warnings with the result's own.
        Errors = Array.Empty<string>();
        Warnings = Describe(result.Warnings);
    }

    /// <summary>
    /// Fills the failed-pages section from the result, with the .csv that lists them for another OCR pass
    /// when that file exists.
    /// </summary>
    private void ShowOcrFailures(ExportResult result, ExportSettings export)
    {
        // Each failure becomes a line with the source's file name, its 1-based page number and the
        // reason.
        var failures = result.OcrFailures.Select(f => new OcrFailurePage(f.PageId, f.PageIndex, $"{Path.GetFileName(f.SourcePath)} page {f.SourcePageNumber:N0}: {f.Reason}")).ToList();
        OcrFailures = failures;
        SelectedOcrFailure = failures.FirstOrDefault();
        // Without failures the section's texts are emptied, and the list stays empty.
        if (failures.Count == 0)
        {
            OcrFailuresText = "";
            OcrFailuresFile = "";
            return;
        }

        // The .csv sits in the data folder under the volume folder and is named after the volume;
        // it is shown only if the file exists.
        var csvPath = Path.Combine(result.VolumeFolder, export.DataFolderName, export.VolumeName + "_ocr_failures.csv");
        OcrFailuresFile = File.Exists(csvPath) ? csvPath : "";
        OcrFailuresText =
            "OCR couldn't process " + DisplayFormat.Count(failures.Count, "page", "pages") + ", on a second try either. Their text files have no text; everything else in the production is complete. " +
            (OcrFailuresFile.Length > 0 ? "Listed for another OCR pass in:" : "The export log lists them.");
    }

    private void SetBanner(string text, string status, bool isError)
    {
        Banner = text;
        BannerStatus = status;
        BannerIsError = isError;
    }

    private static string StageName(ExportStep step, ExportTelemetrySnapshot snapshot) => step switch
    {
        ExportStep.Check => "Checking settings",
        ExportStep.Sources => "Reading source metadata",
        ExportStep.Pdfs => "Writing PDFs",
        ExportStep.Text => snapshot.TextMayOcr ? "Recognising text (OCR)" : "Writing text files",
        ExportStep.LoadFiles => "Writing load files",
        ExportStep.Combine => "Writing the combined PDF",
        ExportStep.Portfolio => "Writing the PDF portfolio",
        _ => "Finishing",
    };

    private static ExportRailPlan RailPlanFor(ProjectSnapshot snapshot, ExportEngine engine)
    {
        var export = snapshot.Project.Export;
        var metadata = export.Metadata ?? new MetadataSettings();
        // Metadata gets a rail step only when the engine reported no metadata problem and either
        // source metadata or file dates are kept.
        var copyingMetadata = engine?.MetadataProblem is null && (metadata.RetainSourceMetadata || metadata.CopyFileDates);
        var ocr = export.ExportText && (export.Ocr ?? new OcrSettings()).Source != TextSource.TextLayerOnly;
        var plan = new ExportRailPlan(
            copyingMetadata,
            export.ExportText,
            ocr);
        // Split-name projects adjust the same plan for their own outputs.
        return IsSplitNameSnapshot(snapshot) ? SplitNameRailPlan(snapshot, plan) : plan;
    }

    private static IReadOnlyList<string> Describe(IEnumerable<ValidationIssue> issues)
    {
        var all = issues.ToList();
        var lines = all.Take(MaxListedIssues)
            .Select(i => (long?)i.PageIndex is { } page ? $"Page {page + 1:N0}: {i.Message}" : i.Message)
            .ToList();
        if (all.Count > MaxListedIssues)
        {
            lines.Add($"…and {all.Count - MaxListedIssues:N0} more.");
        }

        return lines;
    }

    private static string VolumeFolderOf(ProjectSnapshot snapshot)
    {
        if (IsSplitNameSnapshot(snapshot))
        {
            return SplitNameFolderOf(snapshot);
        }

        var export = snapshot.Project.Export;
        // Empty when no output folder is set; the summary then shows "not set" and no watcher is
        // created.
        return !string.IsNullOrWhiteSpace(export.OutputFolder)
            ? Path.Combine(export.OutputFolder, export.VolumeName)
            : "";
    }

    private static string DescribeTextResult(ExportResult result, ExportSettings export)
    {
        // No text exported, or no text files written, means there is no text line.
        if (!export.ExportText || result.TextFileCount == 0)
        {
            return "";
        }

        // No OCR'd pages means the text came from the text layer, either because OCR was off or
        // because no page needed it.
        if (result.OcrPageCount == 0)
        {
            return (export.Ocr ?? new OcrSettings()).Source == TextSource.TextLayerOnly
                ? "Text: PDF text layer (OCR off)."
                : "Text: every page had a text layer · no OCR needed.";
        }

        var fromCache = result.OcrCachedPageCount > 0
            ? " (" + DisplayFormat.Count(result.OcrCachedPageCount, "page", "pages") + " from the OCR cache — background OCR or an earlier export)"
            : "";
        // The tail is added only when some pages were not OCR'd.
        var rest = result.OcrPageCount < result.PageCount ? ", the rest from the PDF text layer" : "";
        return $"Text: {DisplayFormat.Count(result.OcrPageCount, "page", "pages")} OCR'd{fromCache}{rest}.";
    }

    private static IReadOnlyList<LowConfidencePage> LowConfidencePagesOf(ExportResult result)
    {
        IReadOnlyList<string> ids = result.LowConfidencePages;
        IReadOnlyList<int> indexes = result.LowConfidencePageIndexes;
        // Indexes pair with ids by position; an id beyond the end of the index list gets a null
        // index.
        return ids.Select((id, i) => new LowConfidencePage(id, i < indexes.Count ? indexes[i] : null)).ToList();
    }

    private static string DescribeText(ExportSettings export, WorkerPoolService workers, ExportEngine engine)
    {
        if (!export.ExportText)
        {
            return "not exported";
        }

        var ocr = export.Ocr ?? new OcrSettings();
        if (ocr.Source == TextSource.TextLayerOnly)
        {
            return "PDF text layer only (no OCR)";
        }

        // Without a pool, or in the in-process fallback, OCR is unavailable. Otherwise the pool's
        // status text when its OCR is unavailable, else its description of these settings.
        var ocrState = workers is null
            ? "OCR is unavailable"
            : engine is { InProcess: true }
                ? "OCR is unavailable"
                : workers.OcrState == OcrEngineState.Unavailable
                    ? workers.StatusText
                    : workers.Describe(ocr);
        if (ocr.Source == TextSource.OcrAll)
        {
            return "OCR on every page · " + ocrState;
        }

        // For example, a minimum of 20 characters reads "PDF text layer; OCR for pages with fewer
        // than 20 characters · …".
        var threshold = DisplayFormat.Count(ocr.MinTextLayerChars, "character", "characters");
        return $"PDF text layer; OCR for pages with fewer than {threshold} · {ocrState}";
    }

    private static string DescribeMetadata(MetadataSettings metadata, ExportEngine engine)
    {
        metadata ??= new MetadataSettings();
        // Keeping metadata depends on the engine: a reported problem turns the kept form into a
        // warning that produced PDFs carry none.
        var keep = metadata.RetainSourceMetadata
            ? engine?.MetadataProblem is null
                ? "Kept from each source PDF (title, author, dates, custom fields" + (metadata.IncludeXmp ? ", XMP)" : "; no XMP)")
                : "Can't be kept (" + engine.MetadataProblem + "): produced PDFs will carry none"
            : "Scrubbed: produced PDFs carry no metadata";
        return metadata.CopyFileDates ? keep + " · file dates copied" : keep;
    }

    private static string DescribeProcessing(ExportEngine engine, WorkerPoolService workers)
    {
        // Always described at full speed here; RefreshReview replaces this row with
        // ProcessingText, which follows the toggle.
        return engine.InProcess
            ? "Inside SelsaRel · one document at a time · no OCR"
            : ExportModeText.ProcessingRow(false, workers?.DescribeExportWorkers(engine.Workers) ?? WorkerPoolService.DescribeWorkers(engine.Workers), engine.Workers, null);
    }

    private static IReadOnlyList<PreviewRow> BuildSummary(ProjectSnapshot snapshot, WorkerPoolService workers, ExportEngine engine)
    {
        // Split-name projects get their own rows.
        if (IsSplitNameSnapshot(snapshot))
        {
            return BuildSplitNameSummary(snapshot, workers, engine);
        }

        var index = snapshot.Index;
        var export = snapshot.Project.Export;
        var profile = export.LoadFile;

        var rows = new List<PreviewRow>
        {
            new("Documents", $"{DisplayFormat.Count(index.Documents.Count, "document", "documents")} in {DisplayFormat.Count(index.Families.Count, "family", "families")} " +
                $"({DisplayFormat.Count(index.AttachmentCount, "attachment", "attachments")})"),
            new("Pages", DisplayFormat.Count(index.IncludedPageCount, "page", "pages") + " produced" +
                (index.PageCount > index.IncludedPageCount
                    ? ", " + DisplayFormat.Count(index.PageCount - index.IncludedPageCount, "page", "pages") + " excluded"
                    : "")),
        };

        var primary = snapshot.Primary;
        var numbering = primary.Schema.Name;
        if (index.IncludedPageCount > 0)
        {
            // The first and last produced page ids under the primary numbering, by production
            // ordinal; skipped when no page is produced.
            numbering += ": " + primary.GetPageId(index.PageAtProductionOrdinal(0)) +
                         " – " + primary.GetPageId(index.PageAtProductionOrdinal(index.IncludedPageCount - 1));
        }

        if (snapshot.Numberings.Count > 1)
        {
            // Extra numbering schemas are only counted, for example "(+2 more schemas)".
            numbering += " (+" + DisplayFormat.Count(snapshot.Numberings.Count - 1, "more schema", "more schemas") + ")";
        }

        rows.Add(new PreviewRow("Numbering", numbering));

        var volumeFolder = VolumeFolderOf(snapshot);
        rows.Add(new PreviewRow("Output folder", volumeFolder.Length > 0 ? volumeFolder : "not set"));
        rows.Add(new PreviewRow("PDFs", export.PdfMode == PdfOutputMode.PerPage ? "One per page" : "One per document"));
        rows.Add(new PreviewRow("Metadata", DescribeMetadata(export.Metadata, engine)));
        rows.Add(new PreviewRow("Text", DescribeText(export, workers, engine)));
        if (engine is not null)
        {
            rows.Add(new PreviewRow("Processing", DescribeProcessing(engine, workers)));
        }

        var loadFiles = new List<string>();
        var volume = export.VolumeName;
        // Each enabled load file's name template has {VOLUME} replaced, ignoring case, by the
        // volume name.
        if (profile.Dat.Enabled)
        {
            loadFiles.Add(profile.Dat.FileNameTemplate.Replace("{VOLUME}", volume, StringComparison.OrdinalIgnoreCase));
        }

        if (profile.Opt.Enabled)
        {
            loadFiles.Add(profile.Opt.FileNameTemplate.Replace("{VOLUME}", volume, StringComparison.OrdinalIgnoreCase));
        }

        if (profile.Csv.Enabled)
        {
            loadFiles.Add(profile.Csv.FileNameTemplate.Replace("{VOLUME}", volume, StringComparison.OrdinalIgnoreCase));
        }

        if (profile.Json.Enabled)
        {
            loadFiles.Add(profile.Json.FileNameTemplate.Replace("{VOLUME}", volume, StringComparison.OrdinalIgnoreCase));
        }

        // Hash choices apply only to the JSON load file, so they are described only when it is
        // enabled.
        var hashes = profile.Json.Enabled
            ? (profile.Json.IncludeHashes, profile.Json.IncludeSourceHashes) switch
            {
                (true, true) => "; SHA-256 of files and sources",
                (true, false) => "; SHA-256 of files",
                (false, true) => "; SHA-256 of sources",
                _ => "; no hashes",
            }
            : "";
        rows.Add(new PreviewRow(
            "Load files",
            loadFiles.Count > 0
                ? $"{string.Join(", ", loadFiles)} ({profile.Name}, {DisplayFormat.Count(profile.Fields.Count, "field", "fields")}{hashes})"
                : "none"));

        // Schema stamps and enabled endorsements share one row, each with its position in lower
        // case.
        var stamps = snapshot.Project.Schemas
            .Where(s => s.Stamp.Enabled)
            .Select(s => s.Name + " (" + Choices.Label(s.Stamp.Position).ToLowerInvariant() + ")")
            .Concat(export.Endorsements.Where(e => e.Enabled).Select(e => $"“{e.Text}” ({Choices.Label(e.Position).ToLowerInvariant()})"))
            .ToList();
        rows.Add(new PreviewRow(
            "Stamps",
            stamps.Count > 0 ? string.Join(", ", stamps) : "none"));
        // The stamp check row appears only when something is stamped.
        if (stamps.Count > 0)
        {
            rows.Add(new PreviewRow("Stamp check", StampCheckText.ReviewRow(export.StampCheck)));
        }

        return rows;
    }

    private bool _isDetailsExpanded;
    private bool _issuesOnly;
    private MonitorSample _monitorSample;
    private MonitorSample _latestSample;
    private ProcessorLayout _shownLayout;
    private ProcessorSource? _shownSource;
    /// <summary>
    /// Set by FinishRun. After it, OnSample ignores samples and the details texts are marked as the
    /// run's last reading.
    /// </summary>
    private bool _runEnded;
    private ExportLogEntry _selectedEvent;
    private ExportEventLog _eventLog;
    private ExportEventLogView _eventView;
    private IExportMonitor _monitor;
    private MonitorFeed _feed;
    /// <summary>
    /// The pace description FinishRun saves, used by the report once the run is over.
    /// </summary>
    private string _paceAtEnd;
    /// <summary>
    /// A buffer reused on every slow tick to drain the telemetry's events.
    /// </summary>
    private readonly List<ExportEvent> _drained = new();
    /// <summary>
    /// Posts milestone entries and end-of-run lines to the app log.
    /// </summary>
    private readonly ExportLogMirror _mirror = new(AppLog.Info);
    private string _vitals = "Measuring…";
    /// <summary>
    /// The CPU strip's bounded history, created with a bound of 60 and cleared when each run
    /// starts.
    /// </summary>
    private readonly ProcessorHistory _cpuHistory = new(ProcessorHistory.DefaultCapacity);

    public ObservableCollection<ExportWorkerRow> WorkerRows { get; } = new();

    /// <summary>The run's event log, as the details page lists it.</summary>
    public BulkObservableCollection<ExportLogEntry> EventEntries { get; } = new();

    /// <summary>
    /// Reads the live project's mode, not the snapshot, so it is right before the first check.
    /// </summary>
    public bool IsSplitName => _session.Project.Mode == ProjectMode.SplitName;

    public string WindowTitle => IsSplitName ? "Export named documents" : "Export production";
    public string ResultHeading => IsSplitName ? "Export complete" : "Production complete";

    public string RunHint => "Esc cancels. Files already written stay in the " + FolderWord + ". Minimising this window minimises SelsaRel.";

    public string OpenFolderToolTip => "Opens the " + FolderWord + ": the files written before the export stopped are there.";

    public string CopyDetailsToolTip => "Copies a plain-text report of this export (file names, paths, " + (IsSplitName ? "document names" : "Bates ids") +
        ", this computer's CPU and Windows build). Nothing is sent anywhere.";

    public string FolderWord => IsSplitName ? "output folder" : "volume folder";

    public string CancelQuestion => IsSplitName
        ? "The export stops within a few seconds: the files being written now are abandoned, and the combined PDF and the portfolio are written only at the end. Files already written stay in the output folder."
        : "The export stops within a few seconds: the files being written now are abandoned and no load file is written. Files already written stay in the volume folder.";

    // ---- Run details panel ----------------------------------------------------------------------

    private string _cpuName = "";
    private string _coreCountText = "";
    private IReadOnlyList<string> _cpuNotes = Array.Empty<string>();
    private string _cpuSummary = "Measuring…";
    private string _shareLegend = ExportDetailsText.ShareLegend(null);
    private IReadOnlyList<string> _ocrLines = Array.Empty<string>();
    private string _memoryText = "Measuring…";
    private string _diskText = "Checking the free space…";
    private IReadOnlyList<string> _sourcesLines = Array.Empty<string>();

    public IReadOnlyList<string> ResultOutputs
    {
        get => _resultOutputs;
        private set
        {
            if (!SetProperty(ref _resultOutputs, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasResultOutputs));
        }
    }

    public bool HasResultOutputs => ResultOutputs.Count > 0;

    /// <summary>The editable output names; null when the project isn't a split-name set or there are no boxes to fill.</summary>
    public SplitNameReviewNamesViewModel OutputNames
    {
        // Only a different object runs the setter's work, so setting the same boxes again keeps
        // the subscription.
        get => _outputNames;
        private set
        {
            if (ReferenceEquals(_outputNames, value))
            {
                return;
            }

            // The old boxes are unsubscribed, so their changes no longer touch CanExport.
            if (_outputNames is not null)
            {
                _outputNames.PropertyChanged -= OnOutputNamesChanged;
            }

            _outputNames = value;
            if (value is not null)
            {
                value.PropertyChanged += OnOutputNamesChanged;
            }

            OnPropertyChanged(nameof(OutputNames));
            OnPropertyChanged(nameof(HasOutputNameBoxes));
            OnPropertyChanged(nameof(CanExport));
            OnPropertyChanged(nameof(SummaryHead));
            OnPropertyChanged(nameof(SummaryTail));
        }
    }

    public bool HasOutputNameBoxes => OutputNames is { HasAny: true };

    /// <summary>
    /// Head and tail are worked out from Summary and the current boxes on every read.
    /// </summary>
    public IReadOnlyList<PreviewRow> SummaryHead => SplitSummary().Head;

    public IReadOnlyList<PreviewRow> SummaryTail => SplitSummary().Tail;

    private const string CheckingHeading = "Checking the production settings…";

    /// <summary>
    /// Split-name projects use their own wording while the settings are being checked.
    /// </summary>
    private string CheckingHeadingText => IsSplitName ? "Checking the export settings…" : CheckingHeading;

    /// <summary>Summary preview for split-name exports.</summary>
    private static IReadOnlyList<PreviewRow> BuildSplitNameSummary(ProjectSnapshot snapshot, WorkerPoolService workers, ExportEngine engine)
    {
        var index = snapshot.Index;
        var export = snapshot.Project.Export;
        SplitNameCounts counts;
        try
        {
            // Counts how the documents would be named.
            counts = SplitNameCounts.From(SplitNaming.Resolve(snapshot.Project, index));
        }
        catch (Exception exception)
        {
            // The one consumer that must not throw: the review still has to render with the failure named.
            AppLog.Warn("The export review couldn't work out the documents' names", exception);
            // Falls back to counting every document, with zero for the other two counts.
            counts = new SplitNameCounts(index.Documents.Count, 0, 0);
        }

        var rows = SplitNameText.ReviewRows(
                index.IncludedPageCount,
                index.PageCount - index.IncludedPageCount,
                export.OutputFolder,
                export,
                counts,
                SplitNameOutputBasis.Of(snapshot.Project),
                DescribeText(export, workers, engine))
            .Select(r => new PreviewRow(r.Item1, r.Item2))
            .ToList();

        if (engine is not null)
        {
            rows.Add(new PreviewRow("Processing", DescribeProcessing(engine, workers)));
        }

        return rows;
    }

    private static ExportRailPlan SplitNameRailPlan(ProjectSnapshot snapshot, ExportRailPlan basePlan)
    {
        var sn = snapshot.Project.Export.SplitName ?? new SplitNameSettings();
        // Split-name exports write PDFs when document PDFs or a portfolio are on, and add the
        // combined and portfolio steps from their own settings.
        return basePlan with
        {
            IsSplitName = true,
            WritesPdfs = sn.WriteDocumentPdfs || sn.WritePortfolio,
            Combines = sn.WriteCombinedPdf,
            WritesPortfolio = sn.WritePortfolio,
        };
    }

    /// <summary>The result for a split-name export: the counts and folders instead of load files.</summary>
    private void ShowSplitNameResult(ExportResult result, string backgroundSuffix)
    {
        ResultText = SplitNameText.ResultHeadline(result, backgroundSuffix);
        ResultLoadFiles = "";
        ResultOutputs = SplitNameText.ResultLines(result);
    }

    private static string SplitNameFolderOf(ProjectSnapshot snapshot) =>
        string.IsNullOrWhiteSpace(snapshot.Project.Export.OutputFolder) ? "" : snapshot.Project.Export.OutputFolder.Trim();

    public bool IsDetailsExpanded
    {
        get => _isDetailsExpanded;
        set
        {
            // Collapsing does nothing more; expanding refreshes at once, because most figures
            // update only while the page is expanded.
            if (!SetProperty(ref _isDetailsExpanded, value) || !value)
            {
                return;
            }

            // Expanding shows figures that already exist.
            RefreshDetails();
        }
    }

    /// <summary>
    /// Details exist only once a run is under way or has succeeded.
    /// </summary>
    public bool IsDetailsAvailable => IsBusy || IsSucceeded;

    public string DetailsHeader => IsSucceeded ? "Run _details" : "_Details";

    public string DetailsName => IsSucceeded ? "Run details" : "Details";

    public string Vitals
    {
        get => _vitals;
        private set => SetProperty(ref _vitals, value);
    }

    /// <summary>Null until the first sample of a run.</summary>
    public MonitorSample MonitorSample
    {
        get => _monitorSample;
        private set => SetProperty(ref _monitorSample, value);
    }

    /// <summary>The strip's buffer, bounded.</summary>
    public ProcessorHistory CpuHistory => _cpuHistory;

    private bool _expectsCpuFigures = true;

    /// <summary>False when machine sampling is off or the monitor couldn't start.</summary>
    public bool ExpectsCpuFigures
    {
        get => _expectsCpuFigures;
        private set => SetProperty(ref _expectsCpuFigures, value);
    }

    public string CpuName
    {
        get => _cpuName;
        private set => SetProperty(ref _cpuName, value);
    }

    /// <summary>The processor facts as one clause.</summary>
    public string CoreCountText
    {
        get => _coreCountText;
        private set => SetProperty(ref _coreCountText, value);
    }

    public IReadOnlyList<string> CpuNotes
    {
        get => _cpuNotes;
        private set => SetProperty(ref _cpuNotes, value);
    }

    public string CpuToolTip =>
        "Time busy: the share of each second a logical processor spent running something, as Resource Monitor shows it. " +
        "Task Manager shows \"utility\", which is scaled by the processor's clock speed, so its numbers can differ.";

    public string CpuSummary
    {
        get => _cpuSummary;
        private set => SetProperty(ref _cpuSummary, value);
    }

    /// <summary>The strip's key: what the coloured columns are measuring.</summary>
    public string ShareLegend
    {
        get => _shareLegend;
        private set => SetProperty(ref _shareLegend, value);
    }

    public string NoWorkersText => IsInProcess
        ? "This export runs inside SelsaRel: there are no worker processes to show."
        : "The worker processes haven't started yet.";

    /// <summary>
    /// Raised by UpdateWorkerRows and StartDetailsRun, since the collection's count changes aren't
    /// announced under this name.
    /// </summary>
    public bool HasWorkerRows => WorkerRows.Count > 0;
    /// <summary>
    /// The plan is fixed when a run starts, and StartDetailsRun raises this then.
    /// </summary>
    public bool HasOcrSection => _railPlan.MayOcr;

    /// <summary>The OCR section's status and statistics; empty when the plan does not include OCR.</summary>
    public IReadOnlyList<string> OcrLines
    {
        get => _ocrLines;
        private set => SetProperty(ref _ocrLines, value);
    }

    public string MemoryText
    {
        get => _memoryText;
        private set => SetProperty(ref _memoryText, value);
    }

    /// <summary>The latest free-space verdict for the volume's drive.</summary>
    public string DiskText
    {
        get => _diskText;
        private set => SetProperty(ref _diskText, value);
    }

    public IReadOnlyList<string> SourcesLines
    {
        get => _sourcesLines;
        private set
        {
            if (SetProperty(ref _sourcesLines, value))
            {
                OnPropertyChanged(nameof(HasSourcesLines));
            }
        }
    }

    public bool HasSourcesLines => SourcesLines.Count > 0;

    public bool IssuesOnly
    {
        get => _issuesOnly;
        set
        {
            if (!SetProperty(ref _issuesOnly, value))
            {
                return;
            }

            // Before the first run there is no view; StartDetailsRun passes the current filter to
            // the view it builds.
            var view = _eventView;
            if (view is null)
            {
                return;
            }

            view.IssuesOnly = value;
            view.Sync();
        }
    }

    public ExportLogEntry SelectedEvent
    {
        get => _selectedEvent;
        set => SetProperty(ref _selectedEvent, value);
    }

    private void StartDetailsRun()
    {
        _eventLog = new ExportEventLog();
        // The view mirrors the log into EventEntries, replacing the entries in one batch; it
        // starts with the filter currently chosen.
        _eventView = new ExportEventLogView(_eventLog, EventEntries, entries => EventEntries.ReplaceAll(entries)) { IssuesOnly = IssuesOnly };
        _eventView.Sync();
        WorkerRows.Clear();
        OnPropertyChanged(nameof(HasWorkerRows));
        OnPropertyChanged(nameof(HasOcrSection));
        OnPropertyChanged(nameof(NoWorkersText));
        _latestSample = null;
        _shownLayout = null;
        _shownSource = null;
        _runEnded = false;
        _paceAtEnd = null;
        _cpuHistory.Clear();
        MonitorSample = null;
        Vitals = "Measuring…";
        CpuName = "";
        CoreCountText = "";
        CpuNotes = Array.Empty<string>();
        CpuSummary = "Measuring…";
        ShareLegend = ExportDetailsText.ShareLegend(null);
        MemoryText = "Measuring…";
        DiskText = "Checking the free space…";
        SourcesLines = Array.Empty<string>();
        OcrLines = Array.Empty<string>();
    }

    /// <summary>Starts the run's monitor; its samples reach <see cref="OnSample"/> on the dispatcher.</summary>
    private void StartMonitor()
    {
        var pool = _workers;
        var watcher = _freeSpace;
        // Machine sampling can be turned off by the environment; then the CPU figures are not
        // expected.
        var options = ExportMonitorOptions.FromEnvironment();
        ExpectsCpuFigures = options.MachineSampling;
        var context = new ExportMonitorContext
        {
            Options = options,
            SampleWorkers = pool is null || IsInProcess
                ? (() => Array.Empty<WorkerResources>())
                : pool.SampleResources,
            ReadFreeSpace = watcher is null ? null : () => watcher.Current,
        };
        try
        {
            var monitor = ExportMonitor.Create(context);
            // The feed delivers samples to OnSample on the dispatcher at Background priority.
            _feed = new MonitorFeed(monitor, _dispatcher, OnSample, DispatcherPriority.Background);
            _monitor = monitor;
            monitor.Start();
        }
        catch (Exception exception)
        {
            // A monitor that fails to start leaves the run going without machine figures; whatever
            // was made is disposed.
            AppLog.Warn("The export monitor couldn't start", exception);
            ExpectsCpuFigures = false;
            _feed?.Dispose();
            _feed = null;
            _monitor?.Dispose();
            _monitor = null;
        }
    }

    private void StopMonitor()
    {
        // The feed stops first so a tick still queued on the dispatcher finds it gone and does nothing.
        _feed?.Dispose();
        // Cleared before the monitor stops, so StopMonitor can run twice, from ExportAsync and
        // from Close, without harm.
        _feed = null;
        var monitor = _monitor;
        if (monitor is null)
        {
            return;
        }

        // Cleared before Stop, so a second call returns early even if Stop throws.
        _monitor = null;
        try
        {
            monitor.Stop();
            _latestSample = monitor.Latest ?? _latestSample; // the last frame while it was still gathering is better than none
        }
        finally
        {
            monitor.Dispose();
        }
    }

    private void OnSample(MonitorSample sample)
    {
        // A sample that arrives after the run has ended does not reopen the finished report.
        if (!IsBusy || _runEnded)
        {
            return; // a sample that arrives after the run must not reopen a finished report
        }

        _latestSample = sample;
        // Every sample, expanded or not: the strip keeps the run's history.
        _cpuHistory.Append(sample);
        MonitorSample = sample;
        // Memory is reported to the ledger only when the sample knows the machine's free share.
        if (sample.Memory.Machine.FreeShare is { } machineFreeShare)
        {
            _ledger?.ObserveMemory(machineFreeShare, sample.Memory.Machine.AvailablePhysicalBytes);
        }

        _otherPrograms.Observe(sample.Share?.OtherPrograms, sample.At);
        // The processor name, core count and notes are rebuilt only when the layout object or the
        // source changes.
        if (!ReferenceEquals(sample.Layout, _shownLayout) || sample.Source != _shownSource)
        {
            _shownLayout = sample.Layout;
            _shownSource = sample.Source;
            CpuName = sample.Layout.CpuName ?? "";
            CoreCountText = MonitorText.CoreCount(sample.Layout);
            var notes = MonitorText.LayoutNotes(sample);
            if (!notes.SequenceEqual(CpuNotes))
            {
                CpuNotes = notes;
            }
        }

        // The vitals line shows even while the details are collapsed.
        Vitals = ExportDetailsText.Vitals(sample, _stats, WorkerTotal);
        if (!IsDetailsExpanded)
        {
            return; // the figures below update the moment the page is opened
        }

        // The heavier figures below update only while the details are expanded; IsDetailsExpanded
        // refreshes them when opened.
        CpuSummary = ExportDetailsText.CpuSummary(sample);
        // Always present, with its numbers greyed when only the machine's aggregate is measured: removing it outright would
        // shuffle the row's height between samples and make the reader hunt for it.
        ShareLegend = ExportDetailsText.ShareLegend(sample.Share);
        MemoryText = ExportDetailsText.Memory(sample);
    }

    /// <summary>Drains the telemetry's events into the log and, for milestones, the mirror.</summary>
    private void DrainEvents(ExportTelemetry telemetry, ExportTelemetrySnapshot snapshot)
    {
        var log = _eventLog;
        if (log is null)
        {
            return;
        }

        _drained.Clear();
        // Events arrive in the order the telemetry recorded them; only milestones are also
        // mirrored to the app log.
        telemetry.DrainEvents(_drained);
        foreach (var value in _drained)
        {
            var entry = log.Add(value, snapshot);
            if (entry is not null && value.Kind == ExportEventKind.Milestone)
            {
                _mirror.Post(entry);
            }
        }

        // Issues join the log here, in the order the telemetry recorded them.
        if (snapshot.Issues > _issuesSeen)
        {
            // Only the issues beyond _issuesSeen are added, so each issue enters the log once.
            var issues = telemetry.GetIssues();
            for (var i = _issuesSeen; i < issues.Count; i++)
            {
                log.AddIssue(issues[i]);
            }

            _issuesSeen = issues.Count;
        }

        // During PDF writing and OCR a progress line is logged on each slow tick, built from the
        // card texts just rendered.
        if ((snapshot.Step is ExportStep.Pdfs or ExportStep.Text) && CountText.Length > 0)
        {
            log.AddProgress(snapshot.Elapsed, $"{StageText}: {CountText} · {DocumentsText} · {LeftText}");
        }

        // The visible list is synced only when the page is open; expanding it syncs then.
        if (IsDetailsExpanded)
        {
            _eventView?.Sync();
        }
    }

    private void AddModeEvent(string text, ExportLogKind kind = ExportLogKind.Mode)
    {
        var log = _eventLog;
        if (log is null)
        {
            return;
        }

        // Stamped with telemetry time when a snapshot exists, otherwise with the stopwatch.
        log.AddMilestone(_lastSnapshot?.Elapsed ?? _stopwatch.Elapsed, text, kind);
        if (IsDetailsExpanded)
        {
            _eventView?.Sync();
        }
    }

    private void FinishRun(ExportRunOutcome outcome)
    {
        var telemetry = _telemetry;
        // No telemetry means the run never reached its start, so there is nothing to finish.
        if (telemetry is null)
        {
            return;
        }

        // One last poll: a queue that grew during the very last progress report still gets its milestone.
        _ledger?.Poll(true);
        var snapshot = telemetry.Snapshot();
        _lastSnapshot = snapshot;
        // The final drain picks up events and issues that arrived after the last slow tick.
        DrainEvents(telemetry, snapshot);
        IssuesText = snapshot.IssueCounts.Describe(true);
        RailSegments = ExportStepRail.Build(_railPlan, snapshot);

        var outcomeText = outcome switch
        {
            ExportRunOutcome.Succeeded => "finished",
            ExportRunOutcome.Cancelled => "was cancelled",
            _ => "failed",
        };
        _mirror.Post($"Export {outcomeText} after {EtaText.Elapsed(snapshot.Elapsed)}; issues: {snapshot.IssueCounts.Describe(true)}");
        if (_pace is { } pace)
        {
            _paceAtEnd = pace.DescribeForLog(snapshot.Elapsed);
            // A timeline with one entry means the pace never changed, so it is not logged.
            if (pace.Timeline.Count > 1)
            {
                _mirror.Post("Export processing: " + pace.DescribeTimeline());
            }
        }

        // Reported only when the estimator left pauses out of its rates.
        if (_reading.Gaps > 0)
        {
            _mirror.Post($"Export time left: {_reading.Gaps} pause(s) of {EtaText.Elapsed(_reading.GapTime)} in all left out of the rates");
        }

        // Set before the last refresh, so the texts it writes are marked as the run's last
        // reading.
        _runEnded = true;
        RefreshDetails();
    }

    /// <summary>Recomputes the vitals and, when the details are expanded, the rest of the page.</summary>
    private void RefreshDetails()
    {
        // The vitals are recomputed on every call, expanded or not.
        Vitals = Frozen(ExportDetailsText.Vitals(_latestSample, _stats, WorkerTotal));
        if (!IsDetailsExpanded)
        {
            return;
        }

        UpdateWorkerRows(_activity);
        // Counts OCR jobs in the workers' current activity that are not cancelled.
        var queuedOcr = _activity.Count(a => a.Job is { Kind: WorkerJobKind.Ocr, Canceled: false });
        var estimate = _eta?.Forecast;
        IReadOnlyList<string> ocr = _railPlan.MayOcr
            ? ExportDetailsText.Ocr(_lastSnapshot, estimate is { HasEstimate: true } ? estimate.OcrPages : null, _timings.OcrMean, queuedOcr, _stats?.QueuedExport ?? 0)
            : Array.Empty<string>();
        // The lines are replaced only when they differ, so an unchanged section keeps its binding.
        if (!ocr.SequenceEqual(OcrLines))
        {
            OcrLines = ocr;
        }

        MemoryText = Frozen(ExportDetailsText.Memory(_latestSample));
        CpuSummary = Frozen(ExportDetailsText.CpuSummary(_latestSample));
        // After the run, the legend is marked as the last reading only when the final sample
        // measured shares.
        ShareLegend = _runEnded && _latestSample?.Share is not null
            ? ExportDetailsText.AtEnd(ExportDetailsText.ShareLegend(_latestSample.Share))
            : ExportDetailsText.ShareLegend(_latestSample?.Share);
        DiskText = _diskText;
        var sources = ExportDetailsText.Sources(_lastSnapshot);
        if (!sources.SequenceEqual(SourcesLines))
        {
            SourcesLines = sources;
        }

        _eventView?.Sync();
    }

    /// <summary>Marks the text as the run's last reading once the run has ended.</summary>
    private string Frozen(string text) => _runEnded ? ExportDetailsText.AtEnd(text) : text;

    private void UpdateWorkerRows(IReadOnlyList<WorkerActivity> activity)
    {
        var hadRows = WorkerRows.Count > 0;
        // Rows are matched by position. For example, 3 rows and 5 activities replace changed rows
        // 0 to 2 and add 3 and 4; 2 activities would remove the last row.
        for (var i = 0; i < activity.Count; i++)
        {
            var row = ExportWorkerRow.From(activity[i]);
            if (i >= WorkerRows.Count)
            {
                WorkerRows.Add(row);
            }
            else if (!WorkerRows[i].Equals(row))
            {
                WorkerRows[i] = row; // replace only the row that changed, so its focus survives the update
            }
        }

        while (WorkerRows.Count > activity.Count)
        {
            WorkerRows.RemoveAt(WorkerRows.Count - 1);
        }

        // Raised only when the list moves between empty and non-empty.
        if (hadRows != WorkerRows.Count > 0)
        {
            OnPropertyChanged(nameof(HasWorkerRows));
        }
    }

    // ---- Copy details ---------------------------------------------------------------------------

    /// <summary>
    /// The whole run as plain text: the card, the settings, the event log, then the machine's own last reading.
    /// </summary>
    public string BuildDetailsText()
    {
        var snapshot = _snapshot;
        var projectPath = _session.FilePath;
        var sample = _latestSample;
        var workerRows = _activity.Select(a => ExportWorkerRow.From(a)).ToList();
        // Outside a run the state comes from the last outcome, with the banner text for cancelled
        // or failed runs.
        var state = Phase switch
        {
            ExportPhase.Running => "Running · " + StageText,
            ExportPhase.Cancelling => "Cancelling",
            ExportPhase.Succeeded => "Finished",
            _ => LastRunOutcome == ExportRunOutcome.Cancelled
                ? "Cancelled · " + Banner
                : LastRunOutcome == ExportRunOutcome.Failed
                    ? "Failed · " + Banner
                    : "Not started",
        };
        // True only when a run has started at some point: busy, succeeded, or with an outcome
        // recorded.
        var ranThrough = _telemetry is not null &&
                         (IsBusy || IsSucceeded || LastRunOutcome != ExportRunOutcome.NotRun);
        var input = new ExportDetailsInput
        {
            Version = AppVersionInfo.FromAssembly(typeof(ExportViewModel).Assembly).Display,
            CopiedAt = DateTime.Now,
            ProjectName = projectPath is null ? null : Path.GetFileNameWithoutExtension(projectPath),
            ProjectPath = projectPath,
            VolumeName = IsSplitName ? null : snapshot?.Project.Export.VolumeName,
            VolumeFolder = IsSplitName || snapshot is null ? null : NullIfEmpty(VolumeFolderOf(snapshot)),
            OutputFolder = IsSplitName && snapshot is not null ? NullIfEmpty(VolumeFolderOf(snapshot)) : null,
            Mode = ModeRowText,
            Pace = ranThrough
                ? (IsBusy && _pace is { } runningPace ? runningPace.DescribeForLog(runningPace.Elapsed) : _paceAtEnd)
                : null,
            State = state,
            Telemetry = ranThrough ? _lastSnapshot : null,
            Rate = ranThrough && RateText != NoRate && IsBusy ? RateText + " " + RateUnit : null,
            TimeLeft = IsBusy ? LeftText : null,
            Basis = ranThrough ? NullIfEmpty(LeftBasis) : null,
            Steps = ranThrough ? RailSegments : Array.Empty<ExportRailSegment>(),
            Computer = ExportComputer.Describe(sample?.Layout),
            Monitor = sample,
            Disk = ranThrough ? _diskText : null,
            Ocr = ranThrough && _railPlan.MayOcr
                ? ExportDetailsText.Ocr(
                    _lastSnapshot,
                    _eta?.Forecast is { HasEstimate: true } estimate ? estimate.OcrPages : null,
                    _timings.OcrMean,
                    _activity.Count(a => a.Job is { Kind: WorkerJobKind.Ocr, Canceled: false }),
                    _stats?.QueuedExport ?? 0)
                : Array.Empty<string>(),
            Workers = workerRows,
            Settings = Summary.Select(r => (r.Label, r.Value)).ToList(),
            Events = _eventLog?.All ?? Array.Empty<ExportLogEntry>(),
            EventsDropped = _eventLog?.Dropped ?? 0,
        };
        return ExportDetailsText.Build(input);
    }

    private static string NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

    private SplitNameReviewNamesViewModel _outputNames;
    private IReadOnlyList<string> _resultOutputs = Array.Empty<string>();

    // ---- Output names ---------------------------------------------------------------------------

    /// <summary>Refreshes the export button when the boxes validate or change.</summary>
    private void OnOutputNamesChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only validity and change state affect whether Export is allowed.
        if (e.PropertyName is nameof(SplitNameReviewNamesViewModel.IsValid) or
            nameof(SplitNameReviewNamesViewModel.IsChanged))
        {
            OnPropertyChanged(nameof(CanExport));
        }
    }

    private static SplitNameReviewNamesViewModel BuildOutputNames(ProjectSnapshot snapshot)
    {
        if (!IsSplitNameSnapshot(snapshot))
        {
            return null;
        }

        var basis = SplitNameOutputBasis.Of(snapshot.Project);
        var boxes = new SplitNameReviewNamesViewModel(snapshot.Project.Export, basis, !string.IsNullOrEmpty(snapshot.ProjectPath));
        // A set without any boxes gets null, which hides the boxes and skips the commit.
        return boxes.HasAny ? boxes : null;
    }

    /// <summary>The review rows, with the 'Outputs' row's shown names refreshed from whatever is typed now.</summary>
    private (IReadOnlyList<PreviewRow> Head, IReadOnlyList<PreviewRow> Tail) SplitSummary()
    {
        var rows = Summary;
        if (!HasOutputNameBoxes || _snapshot is not { } snapshot)
        {
            return (rows, Array.Empty<PreviewRow>());
        }

        var outputsRow = -1;
        // Finds the first row labelled "Outputs"; the rows before it plus a rebuilt Outputs row
        // form the head, and the rest form the tail.
        for (var i = 0; i < rows.Count && outputsRow < 0; i++)
        {
            if (rows[i].Label == "Outputs")
            {
                outputsRow = i;
            }
        }

        if (outputsRow < 0)
        {
            return (rows, Array.Empty<PreviewRow>());
        }

        var settings = snapshot.Project.Export.SplitName ?? new SplitNameSettings();
        var head = rows.Take(outputsRow).ToList();
        // The Outputs value is rebuilt from the snapshot's split-name settings and the project's
        // output basis.
        head.Add(new PreviewRow("Outputs", SplitNameText.OutputsRowValue(
            settings,
            SplitNameOutputBasis.Of(snapshot.Project),
            false)));
        return (head, rows.Skip(outputsRow + 1).ToList());
    }

    private static bool IsSplitNameSnapshot(ProjectSnapshot snapshot) => snapshot.Project.Mode == ProjectMode.SplitName;

    public bool CommitOutputNames()
    {
        // The settings start from the live project's export settings; null means there is nothing
        // to commit.
        var settings = OutputNames?.ToSettings(_session.Project.Export);
        if (settings is null)
        {
            return false;
        }

        try
        {
            // True when Apply reports that it changed the project; ExportAsync then checks again.
            return SplitNameExportViewModel.Apply(_session, settings);
        }
        catch (Exception exception)
        {
            // A failed commit is logged and counts as no change, so the run goes ahead with the
            // names already saved.
            AppLog.Warn("The export review couldn't keep the edited output names", exception);
            return false;
        }
    }

    public const string NewWarningsText =
        "Checked again with the new names: read the new warnings, then press Export to go ahead.";

    /// <summary>
    /// Valid when there are no boxes or the boxes validate.
    /// </summary>
    private bool OutputNamesAreValid => OutputNames is null || !OutputNames.HasAny || OutputNames.IsValid;

    /// <summary>
    /// True only when boxes exist and have been edited; this lets CanExport ignore errors until the
    /// re-check.
    /// </summary>
    private bool OutputNamesEdited => OutputNames is { HasAny: true, IsChanged: true };
}
