/*
 * Binds the Text & OCR options page to a caller's OcrSettings and, when one is given, a
 * WorkerPoolService. Source, language, DPI and threshold edits are written into the settings
 * object at once, and each is followed by RefreshCheck, which asks the service for a settings
 * problem and rebuilds the summary. Background effort, worker count, export mode and keep-awake
 * stay in fields here until ApplyAppSettings hands them to the service. Refresh reads the engine
 * state, version, installed languages and hint texts from the service, and InitializeAsync probes
 * the service before calling it. The host calls OnExportTextChanged whenever its export-text
 * switch changes, because IsTextExported is read through a delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Export;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Bindable state behind Text &amp; OCR options. Edits go straight into the caller's
/// OcrSettings; the worker pool's settings are applied by <see cref="ApplyAppSettings"/>.
/// </summary>
public sealed class OcrOptionsViewModel : ObservableObject
{
    public const int MinDpi = 150;
    public const int MaxDpi = 600;
    public const int MaxMinTextLayerChars = 10_000;

    /// <summary>
    /// Any of these may separate codes in the box. NormalizeLanguages turns each run of them into a
    /// single '+', so "eng, spa" becomes "eng+spa".
    /// </summary>
    private static readonly char[] LanguageSeparators = { '+', ',', ';', ' ', '\t' };

    private readonly OcrSettings _model;
    private readonly Func<bool> _exportText;
    private readonly WorkerPoolService? _service;
    /// <summary>
    /// The text exactly as typed. The getter returns it, while the model only ever receives the
    /// normalized form.
    /// </summary>
    private string _languagesText;
    /// <summary>
    /// While this is true, the Languages setter ignores every write, so assignments that arrive
    /// while AvailableLanguages is being rebuilt leave the text and the model unchanged.
    /// </summary>
    private bool _refreshingLanguages;

    private OcrEngineState _engineState;
    private BackgroundOcrEffort _backgroundEffort;
    private int _workerProcesses;
    /// <summary>
    /// The export mode read at construction. ApplyAppSettings calls SetExportInBackground only when
    /// the user moved away from it.
    /// </summary>
    private readonly bool _initialExportInBackground;
    private bool _exportInBackground;
    private bool _keepAwakeDuringExports;

    private string _languagesHint = "";
    private string _engineStatus = "";
    private string _modelText = "";
    private string _settingsProblem = "";
    private string _summary = "";
    private string _backgroundEffortSummary = "";
    private string _backgroundEffortHint = "";
    private string _exportUsage = "";
    private string _workerCountHint = "";

    public OcrOptionsViewModel(OcrSettings model, Func<bool> exportText, WorkerPoolService? service)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _exportText = exportText ?? throw new ArgumentNullException(nameof(exportText));
        _service = service;
        _languagesText = _model.Languages ?? "";
        _backgroundEffort = service?.BackgroundOcrEffort ?? BackgroundOcrEffort.Off;
        _workerProcesses = service?.ConfiguredWorkerCount ?? 0;
        _initialExportInBackground = _exportInBackground = service?.StartsExportsInBackground ?? false;
        _keepAwakeDuringExports = service?.KeepAwakeDuringExport ?? true;

        var recommended = service?.RecommendedWorkerCount ?? 1;
        // The upper bound of the list is at least 16 or the recommended count, is raised to the
        // configured count so that count stays selectable, and is capped at 64. With recommended 8
        // and configured 20, max(16,8)=16, max(16,20)=20 and min(20,64)=20. With recommended 96 it
        // is capped at 64.
        var max = Math.Min(Math.Max(Math.Max(16, recommended), _workerProcesses), WorkerPoolService.MaxWorkerProcesses);
        WorkerChoices = Choices.WorkerCounts(recommended, max);
        // Runs last because the hint texts read the worker count and effort fields set above.
        Refresh();
    }

    public ObservableCollection<string> AvailableLanguages { get; } = new();

    public TextSource Source
    {
        get => _model.Source;
        set
        {
            // This SetProperty overload writes the value into _model and raises Source. It returns
            // false when the value is unchanged, which skips the dependent notifications below.
            if (!SetProperty(_model.Source, value, _model, static (m, v) => m.Source = v))
            {
                return;
            }
            // The three radio-button flags are all derived from Source, so every one of them is
            // raised, letting the unchecked buttons update too.
            OnPropertyChanged(nameof(UseTextLayerThenOcr));
            OnPropertyChanged(nameof(UseOcrAll));
            OnPropertyChanged(nameof(UseTextLayerOnly));
            NotifyUsage();
            RefreshCheck();
        }
    }

    public bool UseTextLayerThenOcr
    {
        get => Source == TextSource.TextLayerWithOcrFallback;
        // Only a true value acts. When a radio button is unchecked because another is checked, it
        // sets false, and that does nothing; the newly checked button switches Source.
        set { if (value) { Source = TextSource.TextLayerWithOcrFallback; } }
    }

    public bool UseOcrAll
    {
        get => Source == TextSource.OcrAll;
        set { if (value) { Source = TextSource.OcrAll; } }
    }

    public bool UseTextLayerOnly
    {
        get => Source == TextSource.TextLayerOnly;
        set { if (value) { Source = TextSource.TextLayerOnly; } }
    }

    /// <summary>
    /// Read through the host's delegate on every access, so no change notification comes from here;
    /// the host must call OnExportTextChanged.
    /// </summary>
    public bool IsTextExported => _exportText();

    public bool IsOcrUsed => IsTextExported && Source != TextSource.TextLayerOnly;

    public bool IsTextLayerRuleUsed => IsTextExported && Source == TextSource.TextLayerWithOcrFallback;

    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    public string Languages
    {
        get => _languagesText;
        set
        {
            // Drops writes made while RefreshLanguages rebuilds the list, so the typed text and
            // the model survive the rebuild.
            if (_refreshingLanguages)
            {
                return;
            }
            value ??= "";
            // Compared against the raw text, so reformatting "eng+spa" as "eng, spa" still counts
            // as a change even though the model value stays the same.
            if (value == _languagesText)
            {
                return;
            }
            _languagesText = value;
            // The model always gets the normalized form. For example, " eng ; spa" is stored as
            // "eng+spa".
            _model.Languages = NormalizeLanguages(value);
            OnPropertyChanged();
            RefreshCheck();
        }
    }

    public string LanguagesHint
    {
        get => _languagesHint;
        private set => SetProperty(ref _languagesHint, value);
    }

    public string ModelText
    {
        get => _modelText;
        private set => SetProperty(ref _modelText, value);
    }

    public int Dpi
    {
        get => _model.Dpi;
        // Out-of-range input is clamped rather than rejected: 1200 becomes 600 and 72 becomes 150.
        // SetOption raises the change under the name "Dpi".
        set => SetOption(_model.Dpi, Math.Clamp(value, MinDpi, MaxDpi), static (m, v) => m.Dpi = v);
    }

    public int MinTextLayerChars
    {
        get => _model.MinTextLayerChars;
        // Clamped to at least 1, so this threshold can never be zero or negative.
        set => SetOption(_model.MinTextLayerChars, Math.Clamp(value, 1, MaxMinTextLayerChars), static (m, v) => m.MinTextLayerChars = v);
    }

    public int LowConfidenceThreshold
    {
        get => _model.LowConfidenceThreshold;
        set => SetOption(_model.LowConfidenceThreshold, Math.Clamp(value, 0, 100), static (m, v) => m.LowConfidenceThreshold = v);
    }

    public bool HasWorkers => _service is not null;

    public BackgroundOcrEffort BackgroundEffort
    {
        get => _backgroundEffort;
        set
        {
            // The enum is clamped through its int value, so anything below Off or above Max, for
            // example from the slider, snaps to the nearest end.
            value = (BackgroundOcrEffort)Math.Clamp((int)value, (int)BackgroundOcrEffort.Off, (int)BackgroundOcrEffort.Max);
            if (!SetProperty(ref _backgroundEffort, value))
            {
                return;
            }
            OnPropertyChanged(nameof(BackgroundEffortValue));
            OnPropertyChanged(nameof(BackgroundEffortName));
            RefreshEffortText();
        }
    }

    /// <summary>Numeric view for the level slider, rounded to whole levels.</summary>
    public double BackgroundEffortValue
    {
        get => (int)_backgroundEffort;
        set
        {
            if (double.IsFinite(value))
            {
                // Math.Round uses to-even rounding by default, so 1.5 gives 2 and 2.5 also gives
                // 2. NaN and infinities are ignored, and the effort setter clamps the result.
                BackgroundEffort = (BackgroundOcrEffort)Math.Round(value);
            }
        }
    }

    /// <summary>Shown under the slider so a level can be read at a glance.</summary>
    public string BackgroundEffortName => _backgroundEffort.ToString();

    /// <summary>Names the worker count the level runs on <em>on this computer now</em>.</summary>
    public string BackgroundEffortSummary
    {
        get => _backgroundEffortSummary;
        private set => SetProperty(ref _backgroundEffortSummary, value);
    }

    /// <summary>What an export costs regardless of the level.</summary>
    public string ExportUsage
    {
        get => _exportUsage;
        private set => SetProperty(ref _exportUsage, value);
    }

    public string BackgroundEffortHint
    {
        get => _backgroundEffortHint;
        private set => SetProperty(ref _backgroundEffortHint, value);
    }

    public IReadOnlyList<Choice<int>> WorkerChoices { get; }

    public int WorkerProcesses
    {
        get => _workerProcesses;
        set
        {
            // Same 64 cap as the choice list built in the constructor.
            if (!SetProperty(ref _workerProcesses, Math.Clamp(value, 0, WorkerPoolService.MaxWorkerProcesses)))
            {
                return;
            }
            // Both texts depend on the chosen count: the worker hint compares it with the
            // configured count, and the effort texts call WorkersFor with it.
            RefreshWorkerHint();
            RefreshEffortText();
        }
    }

    public string WorkerCountHint
    {
        get => _workerCountHint;
        private set => SetProperty(ref _workerCountHint, value);
    }

    public bool ExportInBackground
    {
        get => _exportInBackground;
        set => SetProperty(ref _exportInBackground, value);
    }

    public bool KeepAwakeDuringExports
    {
        get => _keepAwakeDuringExports;
        set => SetProperty(ref _keepAwakeDuringExports, value);
    }

    /// <summary>
    /// The shared-server sentence is added only when the service reports a multi-session host.
    /// Without a service, only the general explanation is shown.
    /// </summary>
    public string ExportModeHint =>
        (_service?.IsMultiSessionHost == true ? "On by default on this shared server, so exports leave the other users' work alone. " : "") +
        "In the background an export runs fewer workers at idle priority in Windows' Efficiency mode (half the cores, or the efficiency cores), so other programs come first; the output is the same. The export window's \"Process in the background\" (Alt+B) switches it for one run, also while it runs.";

    public OcrEngineState EngineState
    {
        get => _engineState;
        private set
        {
            // The setter is private and only Refresh assigns it. It also raises the two derived
            // flags used by the bindings.
            if (!SetProperty(ref _engineState, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsEngineReady));
            OnPropertyChanged(nameof(IsEngineUnavailable));
        }
    }

    public bool IsEngineReady => EngineState == OcrEngineState.Ready;

    public bool IsEngineUnavailable => EngineState == OcrEngineState.Unavailable;

    public string EngineStatus
    {
        get => _engineStatus;
        private set => SetProperty(ref _engineStatus, value);
    }

    public string SettingsProblem
    {
        get => _settingsProblem;
        private set => SetProperty(ref _settingsProblem, value);
    }

    public string UserLanguagesFolder => WorkerPoolService.UserLanguagesFolder;

    public async Task InitializeAsync()
    {
        if (_service is null)
        {
            return;
        }

        // Probes the pool, then Refresh reads back the engine state, languages and hints. Without
        // a service, the state the constructor built stays as it is.
        await _service.ProbeAsync(true);
        Refresh();
    }

    public void RefreshLanguages()
    {
        var installed = _service?.AvailableLanguages ?? Array.Empty<string>();
        // The bound collection is cleared and refilled only when the installed list differs,
        // compared ordinally and in order, so a repeated refresh leaves it untouched.
        if (!installed.SequenceEqual(AvailableLanguages, StringComparer.Ordinal))
        {
            _refreshingLanguages = true;
            try
            {
                AvailableLanguages.Clear();
                foreach (var language in installed)
                {
                    AvailableLanguages.Add(language);
                }
            }
            finally
            {
                _refreshingLanguages = false;
            }

            // Raised after the rebuild so the language box shows the kept text again, since writes
            // were ignored while the list changed.
            OnPropertyChanged(nameof(Languages));
        }

        // The hint picks one of four cases. If languages are installed, it lists them. If not, the
        // enum's zero value is treated as not yet started, Ready means no models were found, and
        // any other state means unavailable.
        var state = _service?.OcrState ?? OcrEngineState.Unavailable;
        LanguagesHint = installed.Count > 0
            ? "Installed: " + string.Join(", ", installed) + ". Combine languages with +, e.g. eng+spa (each one added slows OCR down)."
            : state == default(OcrEngineState)
                ? "The installed languages are listed once the worker processes have started. Combine languages with +, e.g. eng+spa."
                : state == OcrEngineState.Ready
                    ? "No language models were found. Add .traineddata files as described below."
                    : "Languages can't be listed while OCR is unavailable. Combine languages with +, e.g. eng+spa.";
    }

    public void OnExportTextChanged()
    {
        OnPropertyChanged(nameof(IsTextExported));
        NotifyUsage();
        RefreshCheck();
    }

    /// <summary>
    /// Returns an empty list when OCR isn't used. Otherwise it reports either an empty language
    /// list or the first malformed code; for "eng+fr!" that is "fr!".
    /// </summary>
    public IReadOnlyList<string> GetBlockingProblems()
    {
        var problems = new List<string>();
        if (!IsOcrUsed)
        {
            return problems;
        }

        if (NormalizeLanguages(Languages).Length == 0)
        {
            problems.Add("Text & OCR: enter an OCR language, such as eng.");
        }
        else if (InvalidLanguageCode(Languages) is { } bad)
        {
            problems.Add("Text & OCR: “" + bad + "” isn't a language code. Codes use letters, digits and _ (eng, spa, chi_sim), joined with +.");
        }

        return problems;
    }

    /// <summary>
    /// Non-blocking counterpart to GetBlockingProblems. It returns the service's check text from
    /// the last RefreshCheck, or nothing.
    /// </summary>
    public IReadOnlyList<string> GetWarnings() =>
        SettingsProblem.Length > 0 ? new[] { "Text & OCR: " + SettingsProblem } : Array.Empty<string>();

    /// <summary>
    /// Fill a blank language box with the built-in value before the settings are written back.
    /// </summary>
    public void PrepareForApply()
    {
        // A box holding only separators or spaces normalizes to an empty string, so it is also
        // replaced with the default from a fresh OcrSettings.
        if (string.IsNullOrEmpty(_model.Languages))
        {
            _model.Languages = new OcrSettings().Languages;
        }
    }

    /// <summary>
    /// Applies the pool's live settings (background effort, export mode, keep-awake, worker
    /// count). No-op when the host has no pool. Returns how the worker count changed.
    /// </summary>
    public WorkerCountChange ApplyAppSettings()
    {
        if (_service is null)
        {
            return WorkerCountChange.Unchanged;
        }

        _service.SetBackgroundOcrEffort(BackgroundEffort);
        // Export mode is sent only when it changed in this dialog, while the other settings are
        // always sent.
        if (ExportInBackground != _initialExportInBackground)
        {
            _service.SetExportInBackground(ExportInBackground);
        }
        _service.SetKeepAwakeDuringExport(KeepAwakeDuringExports);
        // The worker count goes last, and its result is handed back to the caller.
        return _service.SetWorkerProcesses(WorkerProcesses);
    }

    /// <summary>
    /// Splits on any separator, trims each part, drops empty parts and joins with '+'. Null gives
    /// "", and "eng,,spa " gives "eng+spa".
    /// </summary>
    public static string NormalizeLanguages(string? text) =>
        string.Join('+', (text ?? "")
            .Split(LanguageSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>The first malformed code in a normalized language list, or null when all are valid.</summary>
    private static string? InvalidLanguageCode(string? text) =>
        NormalizeLanguages(text).Split('+').FirstOrDefault(code =>
            !code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));

    private void Refresh()
    {
        // Without a service, the page reports Unavailable with a fixed status line, and the pool
        // texts below are cleared.
        EngineState = _service?.OcrState ?? OcrEngineState.Unavailable;
        EngineStatus = _service?.StatusText ?? "OCR isn't available in this build.";
        var engine = _service?.EngineVersion;
        // The version is appended only when the service reports a non-empty one.
        ModelText = "Tesseract" + (engine is { Length: > 0 } ? " " + engine : "") + " · best model";
        RefreshLanguages();
        RefreshCheck();
        RefreshWorkerHint();
        RefreshEffortText();
    }

    private void RefreshWorkerHint()
    {
        if (_service is null)
        {
            WorkerCountHint = "";
            return;
        }

        // Mentions running workers only when some are running now.
        var workers = _service.WorkerCount > 0 ? " " + WorkerPoolService.DescribeWorkers(_service.WorkerCount) + " running now." : "";
        // A pending note is added only when the chosen count differs from the configured one. It
        // names the open export window as the reason when an export session is open.
        var pending = WorkerProcesses == _service.ConfiguredWorkerCount
            ? ""
            : _service.IsExportSessionOpen ? " The export window is open and uses the current workers, so the new number applies when it closes." : " The new number applies when you press OK.";
        WorkerCountHint =
            "Exports use every worker at below-normal priority (background OCR only as many as its level allows). " +
            "Auto: one per physical core, fewer when memory is short. " +
            "A worker is a separate process with its own PDF and OCR engine — one core, about 250 MB while it works." +
            workers + pending;
    }

    private void RefreshEffortText()
    {
        if (_service is null)
        {
            BackgroundEffortSummary = "";
            ExportUsage = "";
            BackgroundEffortHint = "";
            return;
        }

        // Uses the chosen, not yet applied, count, so the texts preview what OK would produce.
        var allowed = _service.WorkersFor(WorkerProcesses);
        BackgroundEffortSummary = _service.DescribeBackgroundEffort(BackgroundEffort, allowed);
        var cpu = _service.DescribeCpu();
        var onThisComputer = cpu is null ? "" : " This PC: " + cpu + ".";
        ExportUsage = "Exports at full speed use " + _service.DescribeExportWorkers(allowed) + " at below-normal priority, whatever the level." + onThisComputer;
        // The on-battery warning appears only when running on battery with a level above Low.
        // Otherwise the general battery rule is shown.
        var battery = _service.IsOnBattery && BackgroundEffort > BackgroundOcrEffort.Low
            ? " This PC is on battery power now, so it runs at Low until it is plugged in."
            : " On battery power it runs at Low at most.";
        BackgroundEffortHint =
            "Background OCR recognises pages while you unitize, so the export mostly reads finished text. " +
            "It runs at idle priority in Windows' Efficiency mode, so anything you do comes first; even Max leaves cores free." +
            battery +
            " Applies when you press OK; the status bar shows progress.";
    }

    private void RefreshCheck()
    {
        // The service check runs only when OCR will be used and the engine is Ready. In every
        // other case the problem text is cleared.
        SettingsProblem = IsOcrUsed && EngineState == OcrEngineState.Ready
            ? _service?.CheckSettings(_model) ?? ""
            : "";
        Summary = BuildSummary();
    }

    private string BuildSummary()
    {
        if (!IsTextExported)
        {
            return "No text files are written.";
        }

        // A missing service or an unavailable engine gives fixed wording. Otherwise the service
        // describes the current settings.
        var ocr = _service is null || EngineState == OcrEngineState.Unavailable
            ? "OCR (unavailable on this computer)"
            : _service.Describe(_model);
        // The default branch covers TextLayerThenOcr. N0 formats with the current culture's group
        // separator, so 1000 may show as "1,000".
        return Source switch
        {
            TextSource.TextLayerOnly => "Text comes from the PDF text layer only. Scanned pages get no text.",
            TextSource.OcrAll => "Every page is recognised with " + ocr + "; the PDF text layer is ignored.",
            _ => $"Pages use the PDF text layer; pages with fewer than {MinTextLayerChars:N0} characters (scans) are " +
                 $"recognised with {ocr}.",
        };
    }

    /// <summary>
    /// Raised whenever Source or the export switch changes, because both flags combine the two.
    /// </summary>
    private void NotifyUsage()
    {
        OnPropertyChanged(nameof(IsOcrUsed));
        OnPropertyChanged(nameof(IsTextLayerRuleUsed));
    }

    /// <summary>
    /// Writes through to the model and raises under the calling property's name via
    /// CallerMemberName. It rechecks only when the value actually changed.
    /// </summary>
    private void SetOption<T>(T oldValue, T newValue, Action<OcrSettings, T> apply, [CallerMemberName] string? propertyName = null)
    {
        if (SetProperty(oldValue, newValue, _model, apply, propertyName))
        {
            RefreshCheck();
        }
    }
}
