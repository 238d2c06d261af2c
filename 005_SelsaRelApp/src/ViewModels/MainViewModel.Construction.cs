/*
 * Builds the main window's state and links the app services to it. The constructor first checks
 * every dependency, then hooks worker-pool, licensing and key-map events. It creates background
 * refreshes and timers on the dispatcher of the thread that builds it, then loads view options and
 * recent projects from saved settings. Last, it attaches an untitled session and starts autosave,
 * in that order. Session, Controller and the row collections start as null!, so reading members
 * such as CurrentPage before they are assigned throws.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Layout;
using SelsaRel.Core.Persistence;
using SelsaRel.Licensing;
using SelsaRel.Updates;
using SelsaRel.Workers;

namespace SelsaRel.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public MainViewModel(
        AppSettings settings,
        KeyMap keyMap,
        IDialogService dialogs,
        PdfService pdf,
        WorkerPoolService workers,
        LicensingService licensing)
    {
        // All six arguments are checked before any event is hooked, so a null argument leaves no
        // handlers attached to the other services.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        KeyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
        Dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        Pdf = pdf ?? throw new ArgumentNullException(nameof(pdf));
        Workers = workers ?? throw new ArgumentNullException(nameof(workers));
        Licensing = licensing ?? throw new ArgumentNullException(nameof(licensing));
        BugReports = new BugReportService(licensing, workers, settings);

        // The refresh actions and the settings-bar timer are bound to this thread's dispatcher, so
        // their callbacks run on the constructing thread.
        var dispatcher = _dispatcher = Dispatcher.CurrentDispatcher;
        _backgroundOcr = new BackgroundOcrService(workers, pdf, dispatcher);
        _backgroundOcr.ProgressChanged += OnBackgroundOcrProgress;
        // The effort value is copied once here rather than read from the pool on each use.
        _backgroundOcrEffort = workers.BackgroundOcrEffort;
        // The pool calls back into this view model through this delegate to get a source's
        // password.
        workers.PasswordForSource = SourcePassword;
        workers.StateChanged += OnWorkersStateChanged;
        workers.PoolReplacing += OnWorkerPoolReplacing;
        workers.SettingsChanged += OnWorkerSettingsChanged;
        workers.PowerSourceChanged += OnPowerSourceChanged;
        workers.Failed += OnWorkerFailed;
        // Background priority makes these refreshes run only after input and rendering work queued
        // at higher priorities.
        _refreshAfterEdit = new CoalescedAction(dispatcher, DispatcherPriority.Background, RefreshAfterEdit);
        _refreshAfterMove = new CoalescedAction(dispatcher, DispatcherPriority.Background, RefreshAfterMove);
        _refreshSettingsBar = new CoalescedAction(dispatcher, DispatcherPriority.Background, RefreshSettingsBar);
        _settingsBarDelay = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = SettingsBarDelay
        };
        // The handler stops the timer before refreshing, so each Start gives at most one refresh.
        _settingsBarDelay.Tick += (_, _) =>
        {
            _settingsBarDelay.Stop();
            RefreshSettingsBar();
        };
        SettingsBar = new SettingsBarViewModel();
        // No dispatcher is passed, so this timer also uses the current thread's dispatcher. Eight
        // seconds after Start, it clears both the message and its detail.
        _statusMessageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _statusMessageTimer.Tick += (_, _) =>
        {
            _statusMessageTimer.Stop();
            StatusMessage = "";
            StatusMessageDetail = null;
        };
        _textLayerDelay = CreateTextLayerTimer(dispatcher);
        Shortcuts = new KeyGestureLookup(keyMap);
        Tooltips = new CommandTooltipLookup(keyMap);
        StartKeyboard = new KeyboardMapViewModel(keyMap, compact: true);
        Page = new CurrentPageViewModel();
        // Blank paths are dropped and case-insensitive duplicates keep their first entry before
        // the cap is applied. For example, "a.unitize", "", "A.UNITIZE", "b.unitize" gives
        // "a.unitize" and "b.unitize".
        RecentProjects = new ObservableCollection<RecentProjectItem>(
            settings.RecentProjects.Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxRecentProjects)
                .Select(p => new RecentProjectItem(p)));
        Title = "SelsaRel";
        ViewerWindowTitle = "SelsaRel viewer";
        // These generated string properties have no initializers, so each one is given an empty
        // value here rather than left null.
        BusyText = "";
        UndoHeader = "_Undo";
        RedoHeader = "_Redo";
        StatusPage = "";
        StatusPageId = "";
        StatusDocument = "";
        StatusSource = "";
        StatusDirty = "";
        StatusRender = "";
        StatusMessage = "";
        StatusOcr = "";
        StatusOcrDetail = "";
        DocumentsTabCount = "";
        PagesTabCount = "";
        DocumentsTabStatus = "";
        PagesTabStatus = "";
        FamiliesText = "";
        // NaN or infinity falls back to 1 before clamping to the range MinZoom to MaxZoom. For example,
        // a saved 12 becomes 8.
        CustomZoom = Math.Clamp(double.IsFinite(settings.CustomZoom) ? settings.CustomZoom : 1, MinZoom, MaxZoom);
        ZoomMode = settings.Zoom;
        ShowThumbnails = settings.ShowThumbnails;
        ShowSettingsBar = settings.ShowSettingsBar;
        SettingsBarPinned = settings.SettingsBarPinned;
        ShowStatusBar = settings.ShowStatusBar;
        ShowRenderTime = settings.ShowRenderTime;
        ViewerDetailsExpanded = settings.ViewerDetailsExpanded;
        MapDensity = settings.MapDensity;
        ShowMapGrid = settings.MapShowsGrid;
        Theme = settings.Theme;
        // These handlers are hooked only after all view state above is set.
        licensing.StatusChanged += OnLicenceStatusChanged;
        keyMap.Changed += OnKeyMapChanged;
        // A session exists before InitializeAutosave runs, and it starts with an empty set.
        AttachSession(NewUntitledSession(), new HashSet<int>(), null);
        InitializeAutosave();
    }

    public event EventHandler? CurrentPageChanged;
    public event EventHandler? PageContentChanged;
    public event EventHandler? ProjectReplaced;
    public event EventHandler? SelectionSyncRequested;
    public event EventHandler<CommandId>? ViewCommandRequested;

    public AppSettings Settings { get; }
    public KeyMap KeyMap { get; }
    public IDialogService Dialogs { get; }
    public PdfService Pdf { get; }
    public WorkerPoolService Workers { get; }
    public KeyGestureLookup Shortcuts { get; }
    public CommandTooltipLookup Tooltips { get; }
    public KeyboardMapViewModel StartKeyboard { get; }
    public ObservableCollection<RecentProjectItem> RecentProjects { get; }
    /// <summary>
    /// This is computed on each read and raises no change notification of its own.
    /// </summary>
    public bool HasRecentProjects => RecentProjects.Count > 0;
    public CurrentPageViewModel Page { get; }

    public ProjectSession Session { get; private set; } = null!;
    public WorkspaceController Controller { get; private set; } = null!;
    public SessionContext Context { get; private set; } = null!;
    public RowCollection<ThumbnailItemViewModel> Thumbnails { get; private set; } = null!;
    public RowCollection<DocumentRowViewModel> Documents { get; private set; } = null!;
    public RowCollection<PageRowViewModel> PageRows { get; private set; } = null!;
    public DocumentMapViewModel Map { get; private set; } = null!;
    /// <summary>
    /// Both indexes are read live from the controller, so they change whenever the controller's
    /// values change.
    /// </summary>
    public int CurrentPage => Controller.CurrentPage;
    public int CurrentDocument => Controller.CurrentDocument;
    public Func<Window?>? OwnerProvider { get; set; }
    private readonly SaveScheduler _saveScheduler = new();
    private readonly ProjectWriteQueue _writes = new();
    private Task _autoSave = Task.CompletedTask;
    private readonly ReviewProgress _review = new();
    private readonly PageShadow _shadow = new();
    private ReviewBlock[] _reviewBlocks = [];
    /// <summary>
    /// The file name uses local start time and process id, so two instances started in the same
    /// second still write to different files. The path is fixed once per instance.
    /// </summary>
    public string UntitledAutosavePath { get; } = Path.Combine(
        AutosaveFolder,
        $"untitled-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.unitize");

    public DocumentNameBoxViewModel NameBox { get; } = new();
    private string _updateTitleSuffix = "";
    private string _updateToastDetail = "";

    /// <summary>
    /// Until something replaces it, update support reports the NotInstalled reason.
    /// </summary>
    public IUpdateService Updates { get; private set; } = new NullUpdateService(UpdateUnsupportedReason.NotInstalled, "");

    /// <summary>
    /// IsSettingsBarVisible is derived from this flag, so its change is raised as well.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSettingsBarVisible))]
    public partial bool HasPages { get; private set; }

    [ObservableProperty] public partial string Title { get; private set; }
    [ObservableProperty] public partial string ViewerWindowTitle { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsZoomFitPage), nameof(IsZoomFitWidth))]
    public partial ZoomMode ZoomMode { get; set; }

    [ObservableProperty] public partial double CustomZoom { get; private set; }

    public bool IsZoomFitPage => ZoomMode == ZoomMode.FitPage;
    public bool IsZoomFitWidth => ZoomMode == ZoomMode.FitWidth;

    /// <summary>
    /// All three derived layout flags come from ViewerPlacement, so each is notified when it
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnitizeInListStrip), nameof(UnitizeInViewerHeader), nameof(ViewerHeaderMirrored))]
    public partial ViewerDockMode ViewerPlacement { get; set; }

    /// <summary>
    /// The second argument is always true here, so this flag ignores ListStripFitsUnitize.
    /// </summary>
    public bool UnitizeInListStrip
    {
        get => ViewerMouseLayout.For(ViewerPlacement, true).UnitizeInListStrip;
    }

    /// <summary>
    /// Only UnitizeInViewerHeader reads this flag, so it is the only property notified. Until it is
    /// set, the list strip counts as fitting.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnitizeInViewerHeader))]
    public partial bool ListStripFitsUnitize { get; set; } = true;

    public bool UnitizeInViewerHeader
    {
        get => ViewerMouseLayout.For(ViewerPlacement, ListStripFitsUnitize).UnitizeInViewerHeader;
    }

    /// <summary>
    /// Like UnitizeInListStrip, this always passes true, so only the placement affects it.
    /// </summary>
    public bool ViewerHeaderMirrored
    {
        get => ViewerMouseLayout.For(ViewerPlacement, true).ViewerHeaderMirrored;
    }

    [ObservableProperty] public partial bool ShowThumbnails { get; set; }

    public SettingsBarViewModel SettingsBar { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSettingsBarVisible))] public partial bool ShowSettingsBar { get; set; }
    /// <summary>
    /// The bar shows only when pages are loaded and the user option is on.
    /// </summary>
    public bool IsSettingsBarVisible => HasPages && ShowSettingsBar;
    [ObservableProperty] public partial bool SettingsBarPinned { get; set; }

    [ObservableProperty] public partial bool ShowStatusBar { get; set; }
    [ObservableProperty] public partial bool ShowRenderTime { get; set; }
    [ObservableProperty] public partial bool ViewerDetailsExpanded { get; set; }

    /// <summary>
    /// Each of the three theme flags compares against Theme, so all are raised together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSystemTheme), nameof(IsLightTheme), nameof(IsDarkTheme))]
    public partial AppTheme Theme { get; private set; }

    public bool IsSystemTheme => Theme == AppTheme.System;
    public bool IsLightTheme => Theme == AppTheme.Light;
    public bool IsDarkTheme => Theme == AppTheme.Dark;

    /// <summary>
    /// Passwords keyed by string are matched without regard to case, so keys differing only in
    /// letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-source passwords use a concurrent dictionary keyed by integer, so several threads can
    /// read and write it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _sourcePasswords = new();
    /// <summary>
    /// MinValue makes the last emergency save look older than any real time.
    /// </summary>
    private DateTime _lastEmergencySaveUtc = DateTime.MinValue;
    /// <summary>
    /// The update strings all start empty rather than null.
    /// </summary>
    private string _updateLatest = "";
    private string _updateUnavailable = "";
    private string _updateChecking = "";
    private string _updateCheckUnavailable = "";
    private string _updateReadyTitle = "";
    private string _updateMessage = "";
    private string _updateAction = "";
    private string _updateSecondaryAction = "";
    private string _updateSkip = "";
    private string _updateToast = "";
    private string _updateToastAction = "";
    private string _updateDetail = "";
}
