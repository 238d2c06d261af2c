/*
 * Tracks one export run behind a single lock that guards the step timings, planned totals, issue
 * list, event log and activity text. The per-item progress counters are changed only with
 * Interlocked and read with Volatile, so the hot paths that bump them never wait on the lock.
 * Begin fixes the plan and the listed steps, and BeginStep moves from step to step. Finish closes
 * the last step and freezes the elapsed time and the source hashing. Times are kept as raw
 * Stopwatch timestamps, where zero means "not yet". Snapshot assembles everything into one view,
 * and DrainEvents hands the bounded log to a display.
 */
using System.Diagnostics;
using System.Threading;

namespace SelsaRel.Core.Export;

/// <summary>One entry of the progress log: a step starting or finishing, a milestone
/// or an issue, with the step it belongs to and when it happened.</summary>
public sealed record ExportEvent(
    TimeSpan At,
    ExportEventKind Kind,
    ExportStep Step,
    string Text);

/// <summary>One <see cref="ExportStep"/> and when it ran, relative to the start of the
/// run. A step that has not started yet has no start.</summary>
public readonly record struct ExportStepTiming(
    ExportStep Step,
    TimeSpan? Started,
    TimeSpan? Duration);

/// <summary>
/// What an export is doing: the steps it ran, the documents, sources, pages and files
/// it counted, and the issues it noted.
/// </summary>
///
/// <remarks>
/// Every method is safe to call from any thread, and the snapshot is taken on
/// demand rather than pushed. Events are appended as they happen and the log is
/// drained by the caller for display.
/// </remarks>
public sealed class ExportTelemetry(ExportPace? pace = null) {
    /// <summary>The most events the log keeps while nothing drains it. When it is full,
    /// the oldest progress event makes room; issues are removed only when nothing
    /// but issues is left. <see cref="ExportTelemetrySnapshot.EventsDropped"/> says
    /// the log no longer holds the whole run.</summary>
    public const int MaxPendingEvents = 4096;

    /// <summary>
    /// The per-step arrays are indexed by (int)step, so their size matches the indexes only while
    /// ExportStep's values run from zero without gaps; the same holds for IssueKindCount and
    /// _issueCounts.
    /// </summary>
    private static int StepCount { get; } = Enum.GetValues<ExportStep>().Length;
    private static int IssueKindCount { get; } = Enum.GetValues<ExportIssueKind>().Length;
    /// <summary>
    /// Stopwatch timestamps of the run's start and end; zero means not begun or not finished.
    /// </summary>
    private long _began, _ended;
    private readonly Lock _gate = new();
    private readonly long[] _stepStarted = new long[StepCount];
    private readonly long[] _stepEnded = new long[StepCount];
    /// <summary>
    /// -1 means no step has begun yet; CurrentStepLocked then reports Check.
    /// </summary>
    private int _step = -1;
    /// <summary>
    /// Written only when the Text step begins, so later steps keep the value that Text set.
    /// </summary>
    private bool _textMayOcr;
    private readonly List<ExportIssue> _issues = [];
    private readonly int[] _issueCounts = new int[IssueKindCount];
    private readonly LinkedList<ExportEvent> _events = [];
    /// <summary>
    /// _activitySince is the timestamp at which the activity text last changed, not when it was
    /// last set.
    /// </summary>
    private long _eventsDropped, _activitySince;
    private string? _activity;
    /// <summary>
    /// Live reader used until Finish; Finish then stores its last result in _sourceHashingFinal and
    /// clears the reader.
    /// </summary>
    private Func<ExportSourceHashing>? _sourceHashing;
    private ExportSourceHashing? _sourceHashingFinal;
    /// <summary>
    /// Planned totals, written under the gate and read in Snapshot under the same gate, so they
    /// need no Volatile.
    /// </summary>
    private int _documents, _pages, _pdfFiles, _sources, _portfolioFiles;
    /// <summary>
    /// From here on the progress counters change only through Interlocked, without the gate.
    /// </summary>
    private int _sourcesRead, _sourcesFailed;
    private int _pdfFilesWritten, _pdfPagesWritten, _pdfDocumentsWritten, _textLayerPages;
    private int _ocrNeeded, _ocrDone, _ocrFromCache, _ocrFailed, _lowConfidence, _blank;
    private int _textFilesWritten, _loadFileRecords;
    private int _portfolioFilesEmbedded;
    /// <summary>
    /// Defaults to ProductionSteps so a snapshot taken before Begin still lists steps.
    /// </summary>
    private ExportStep[] _listed = ProductionSteps.ToArray();

    public static IReadOnlyList<ExportStep> ProductionSteps { get; } =
        [ExportStep.Check, ExportStep.Sources, ExportStep.Pdfs, ExportStep.Text, ExportStep.LoadFiles, ExportStep.Finishing];

    /// <summary>The steps one run will do, in order, given which of the optional
    /// steps it does. It always starts with <see cref="ExportStep.Check"/> and ends
    /// with <see cref="ExportStep.Finishing"/>.</summary>
    public static IReadOnlyList<ExportStep> SplitNameSteps(
        bool readsSources, bool writesPdfs, bool writesText, bool combines, bool writesPortfolio) {
        // For example, readsSources and writesText alone give Check, Sources, Text, Finishing.
        // LoadFiles never appears in this list, while Combine and Portfolio appear only here and
        // not in ProductionSteps.
        List<ExportStep> steps = [ExportStep.Check];
        if (readsSources) {
            steps.Add(ExportStep.Sources);
        }
        if (writesPdfs) {
            steps.Add(ExportStep.Pdfs);
        }
        if (writesText) {
            steps.Add(ExportStep.Text);
        }
        if (combines) {
            steps.Add(ExportStep.Combine);
        }
        if (writesPortfolio) {
            steps.Add(ExportStep.Portfolio);
        }
        steps.Add(ExportStep.Finishing);
        return steps;
    }

    public ExportPace? Pace { get; } = pace;

    public ExportTelemetrySnapshot Snapshot() {
        // The time is taken before the gate, so waiting for the gate does not
        // count toward the elapsed time.
        long now = Stopwatch.GetTimestamp();
        using var locked = _gate.EnterScope();
        ExportStepTiming[] step = new ExportStepTiming[_listed.Length];
        for (int i = 0; i < step.Length; i++) {
            int index = (int)_listed[i];
            // Started is measured from the run start and Duration from the step's own start. For
            // example, a step begun 2 s into the run and ended at 5 s gives Started 2 s and
            // Duration 3 s. A step still running has a Started value but a null Duration.
            TimeSpan? started = _stepStarted[index] != 0 ? Since(_stepStarted[index]) : null;
            TimeSpan? duration = _stepEnded[index] != 0 ? Between(_stepStarted[index], _stepEnded[index]) : null;
            step[i] = new(_listed[i], started, duration);
        }
        // Once the run has finished, _ended replaces now, so Elapsed and ActivityElapsed stop
        // growing.
        return new ExportTelemetrySnapshot {
            Steps = step,
            Step = _step >= 0 ? (ExportStep)_step : null,
            Elapsed = _began == 0 ? TimeSpan.Zero : Between(_began, _ended != 0 ? _ended : now),
            Finished = _ended != 0,
            TextMayOcr = _textMayOcr,
            Documents = _documents,
            Pages = _pages,
            PdfFiles = _pdfFiles,
            Sources = _sources,
            SourcesRead = Volatile.Read(ref _sourcesRead),
            SourcesFailed = Volatile.Read(ref _sourcesFailed),
            PdfFilesWritten = Volatile.Read(ref _pdfFilesWritten),
            PdfPagesWritten = Volatile.Read(ref _pdfPagesWritten),
            PdfDocumentsWritten = Volatile.Read(ref _pdfDocumentsWritten),
            TextLayerPages = Volatile.Read(ref _textLayerPages),
            OcrNeeded = Volatile.Read(ref _ocrNeeded),
            OcrDone = Volatile.Read(ref _ocrDone),
            OcrFromCache = Volatile.Read(ref _ocrFromCache),
            OcrFailed = Volatile.Read(ref _ocrFailed),
            LowConfidence = Volatile.Read(ref _lowConfidence),
            Blank = Volatile.Read(ref _blank),
            TextFilesWritten = Volatile.Read(ref _textFilesWritten),
            LoadFileRecords = Volatile.Read(ref _loadFileRecords),
            PortfolioFiles = _portfolioFiles,
            PortfolioFilesEmbedded = Volatile.Read(ref _portfolioFilesEmbedded),
            // Every issue is noted through Issue, so how many there are is the
            // length of the one list both tracks: a second counter beside it would
            // say the same thing or drift from it.
            Issues = _issues.Count,
            IssueCounts = ExportIssueCounts.From(_issueCounts),
            EventsDropped = _eventsDropped,
            Activity = _activity,
            ActivityElapsed = _activity != null ? Between(_activitySince, _ended != 0 ? _ended : now) : null,
            // While the run is going the source hashing is read live; once it has
            // finished, the value read at the end stands.
            SourceHashing = _sourceHashing != null ? _sourceHashing() : _sourceHashingFinal,
        };
    }

    /// <summary>Notes an issue on behalf of a caller outside the export.</summary>
    public ExportIssue AddIssue(ExportIssueKind kind, string message, int? pageIndex = null, string? sourcePath = null) {
        // The kind indexes _issueCounts, so an undefined value is refused here; the internal Issue
        // method does not check it.
        if (!Enum.IsDefined(kind)) {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown issue kind.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return Issue(kind, message, pageIndex, sourcePath);
    }

    /// <summary>The issues noted so far, in the order noted.</summary>
    public IReadOnlyList<ExportIssue> GetIssues() {
        using var locked = _gate.EnterScope();
        // A copy, so issues noted later do not change what the caller holds.
        return _issues.ToArray();
    }

    /// <summary>Hands the event log to the caller and clears it. Returns how many
    /// events were taken.</summary>
    public int DrainEvents(ICollection<ExportEvent> into) {
        ArgumentNullException.ThrowIfNull(into);
        // Copying and clearing happen under one hold of the gate, so no event can land between
        // them and be lost.
        using var locked = _gate.EnterScope();
        int taken = _events.Count;
        foreach (ExportEvent entry in _events) {
            into.Add(entry);
        }
        _events.Clear();
        return taken;
    }

    internal void Begin(int documents, int pages, int pdfFiles) => Begin(documents, pages, pdfFiles, ProductionSteps);

    internal void Begin(int documents, int pages, int pdfFiles, IReadOnlyList<ExportStep> steps) {
        ArgumentNullException.ThrowIfNull(steps);
        using var locked = _gate.EnterScope();
        // This overwrites any start that Since set from an event logged earlier, so such events
        // keep times measured from that earlier start.
        _began = Stopwatch.GetTimestamp();
        _documents = documents;
        _pages = pages;
        _pdfFiles = pdfFiles;
        _listed = steps.ToArray();
    }

    /// <summary>Ends the current step and starts the given one at the same instant,
    /// and clears the activity.</summary>
    internal void BeginStep(ExportStep step, bool mayOcr = false) {
        // One timestamp both ends the old step and starts the new one, so the steps leave no gap
        // and do not overlap.
        long now = Stopwatch.GetTimestamp();
        using var locked = _gate.EnterScope();
        EndStepLocked(now);
        _step = (int)step;
        _stepStarted[_step] = now;
        // Clearing the end lets a step begun again be timed afresh and closed again by
        // EndStepLocked.
        _stepEnded[_step] = 0;
        _activity = null;
        if (step is ExportStep.Text) {
            _textMayOcr = mayOcr;
        }
        AddEventLocked(new(Since(now), ExportEventKind.StepStarted, step, step.ToString()));
    }

    internal void Finish() {
        long now = Stopwatch.GetTimestamp();
        using var locked = _gate.EnterScope();
        // A second call changes nothing, so the first end time and the captured source hashing
        // stand.
        if (_ended != 0) {
            return;
        }
        EndStepLocked(now);
        _ended = now;
        // Taking the last value and dropping the reader means snapshots after the end never call
        // back into it.
        if (_sourceHashing != null) {
            _sourceHashingFinal = _sourceHashing();
            _sourceHashing = null;
        }
    }

    /// <summary>Says what the export is doing while none of its step counters can,
    /// or clears what it said. Setting the same text again keeps its start time.</summary>
    internal void SetActivity(string? text) {
        long now = Stopwatch.GetTimestamp();
        using var locked = _gate.EnterScope();
        // Strings are compared by value, so the same text, or null again, keeps the activity's
        // start time.
        if (_activity == text) {
            return;
        }
        _activity = text;
        _activitySince = now;
    }

    /// <summary>Sets how the source hashing is read for snapshots, unless the run has
    /// already finished.</summary>
    internal void AttachSourceHashing(Func<ExportSourceHashing> read) {
        ArgumentNullException.ThrowIfNull(read);
        using var locked = _gate.EnterScope();
        // After Finish a new reader is ignored, so the frozen value stays what snapshots report.
        if (_ended == 0) {
            _sourceHashing = read;
        }
    }

    internal void SourcesPlanned(int sources) {
        using var locked = _gate.EnterScope();
        _sources = sources;
    }

    /// <summary>
    /// A failed read counts in both counters: ten reads with two failures give SourcesRead 10 and
    /// SourcesFailed 2.
    /// </summary>
    internal void SourceRead(bool failed) {
        Interlocked.Increment(ref _sourcesRead);
        if (failed) {
            Interlocked.Increment(ref _sourcesFailed);
        }
    }

    /// <summary>
    /// The page count is added whatever its size, and a document is counted only when the caller
    /// marks it complete.
    /// </summary>
    internal void PdfFileWritten(int pages, bool documentComplete) {
        Interlocked.Increment(ref _pdfFilesWritten);
        Interlocked.Add(ref _pdfPagesWritten, pages);
        if (documentComplete) {
            Interlocked.Increment(ref _pdfDocumentsWritten);
        }
    }

    /// <summary>A page the export wrote its own searchable text onto.</summary>
    internal void TextLayerPage() => Interlocked.Increment(ref _textLayerPages);

    internal void OcrNeeded(int pages) => Interlocked.Add(ref _ocrNeeded, pages);

    /// <summary>One page OCR read, or that it could not.</summary>
    internal void OcrPage(bool fromCache, bool failed, bool blank, bool lowConfidence) {
        // A failed page counts only as failed, never as done. A cache hit still counts as done.
        if (failed) {
            Interlocked.Increment(ref _ocrFailed);
            return;
        }
        Interlocked.Increment(ref _ocrDone);
        if (fromCache) {
            Interlocked.Increment(ref _ocrFromCache);
        }
        // Blank wins over lowConfidence, so a page adds to at most one of the two. For example, a
        // blank page from the cache adds one each to OcrDone, OcrFromCache and Blank.
        if (blank) {
            Interlocked.Increment(ref _blank);
        } else if (lowConfidence) {
            Interlocked.Increment(ref _lowConfidence);
        }
    }

    internal void TextFileWritten() => Interlocked.Increment(ref _textFilesWritten);
    internal void LoadFileRecord() => Interlocked.Increment(ref _loadFileRecords);

    internal void PortfolioPlanned(int files) {
        using var locked = _gate.EnterScope();
        _portfolioFiles = files;
    }

    internal void PortfolioFileEmbedded() => Interlocked.Increment(ref _portfolioFilesEmbedded);

    internal ExportIssue Issue(ExportIssueKind kind, string message, int? pageIndex = null, string? sourcePath = null) {
        long now = Stopwatch.GetTimestamp();
        using var locked = _gate.EnterScope();
        // The issue's time is measured from the run start, and the same time stamps its event, so
        // the two agree.
        ExportIssue issue = new(Since(now), kind, message, pageIndex) { SourcePath = sourcePath };
        _issues.Add(issue);
        _issueCounts[(int)kind]++;
        // The event is filed under the current step, or under Check before any step has begun.
        AddEventLocked(new(issue.At, ExportEventKind.Issue, CurrentStepLocked, message));
        return issue;
    }

    /// <summary>A fact about the run which is neither progress nor a fault, so it
    /// does not move the count of issues.</summary>
    internal void Milestone(string text) {
        long now = Stopwatch.GetTimestamp();
        using var locked = _gate.EnterScope();
        AddEventLocked(new(Since(now), ExportEventKind.Milestone, CurrentStepLocked, text));
    }

    private ExportStep CurrentStepLocked => _step >= 0 ? (ExportStep)_step : ExportStep.Check;

    /// <summary>Closes the current step once, and logs that it finished.</summary>
    private void EndStepLocked(long now) {
        // Closing happens at most once per start, so Finish after a step was already ended, or a
        // second Finish, logs nothing more.
        if (_step < 0 || _stepEnded[_step] != 0) {
            return;
        }
        _stepEnded[_step] = now;
        ExportStep ended = (ExportStep)_step;
        AddEventLocked(new(Since(now), ExportEventKind.StepFinished, ended, ended.ToString()));
    }

    /// <summary>Keeps the event log bounded. When the log is full the oldest event
    /// that is not an issue makes room for the new one; only when the log holds
    /// nothing but issues is the oldest issue dropped.</summary>
    private void AddEventLocked(ExportEvent entry) {
        // The walk skips issues from the oldest end. If a milestone sits behind three issues, the
        // milestone is removed. If only issues remain, node ends up null and the oldest issue
        // goes.
        if (_events.Count >= MaxPendingEvents) {
            LinkedListNode<ExportEvent>? node = _events.First;
            while (node is { Value.Kind: ExportEventKind.Issue }) {
                node = node.Next;
            }
            _events.Remove(node ?? _events.First!);
            _eventsDropped++;
        }
        _events.AddLast(entry);
    }

    /// <summary>Time since the start of the run; when the run has not begun yet,
    /// the given instant becomes its start.</summary>
    private TimeSpan Since(long timestamp) {
        // This writes _began, so it must be called only while holding the gate, as every caller
        // here does.
        if (_began == 0) {
            _began = timestamp;
        }
        return Between(_began, timestamp);
    }

    /// <summary>
    /// Negative differences clamp to zero. With a frequency of 10,000,000 ticks per second, a
    /// difference of 25,000,000 ticks gives 2.5 s.
    /// </summary>
    private static TimeSpan Between(long from, long to) =>
        TimeSpan.FromSeconds((double)Math.Max(0, to - from) / Stopwatch.Frequency);
}
