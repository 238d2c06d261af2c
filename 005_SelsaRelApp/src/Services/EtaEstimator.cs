/*
 * Turns a stream of telemetry snapshots into one EtaReading per call. Update takes the lock and
 * runs Compute. Compute keeps a rate window per step, applies any pending restart, and sends the
 * render and text steps to ItemStep and every other step to OtherStep. ItemStep builds a Model
 * holding work left, rate and expected job durations. It then chooses a starting, tail, stalled,
 * warming-up or estimate state and passes the figure through Smoother. Every mutable field is
 * shared through the single lock taken by Update, Forecast and Current.
 */
using System.Diagnostics;
using System.Globalization;
using SelsaRel.Core.Export;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>
/// Remaining time for a production run.<br/>
/// Assign <see cref="Forecast"/> once it exists (the source scan estimates OCR), call
/// <see cref="RestartRateWindow"/> on any event that changes the work, and call
/// <see cref="Update"/> on every telemetry change.
/// </summary>
public sealed partial class EtaEstimator
{
    /// <summary>Minimum time a rate window must run before any progress-based estimate is shown.</summary>
    public static readonly TimeSpan WarmUpTime = TimeSpan.FromSeconds(5);

    /// <summary>Fewest items completed in the rate window before an estimate is shown.</summary>
    public const int WarmUpMinItems = 3;

    /// <summary>Progress count at which the pipeline counts as warmed up.</summary>
    public const int WarmUpItems = 20;

    /// <summary>Share of the step at which the pipeline counts as warmed up.</summary>
    public const double WarmUpShare = 0.01;

    /// <summary>A started job with no progress for at least this long is called out as stalled.</summary>
    public static readonly TimeSpan StallMinimum = TimeSpan.FromSeconds(15);

    /// <summary>Stall threshold in multiples of the typical job of the step being stalled.</summary>
    public const int StallJobMultiple = 5;

    /// <summary>A gap between <see cref="Update"/> calls longer than this is measured, not rated.</summary>
    public static readonly TimeSpan MaxUpdateGap = TimeSpan.FromSeconds(10);

    /// <summary>Smallest move of the shown time worth showing, as a share of the time left.</summary>
    public const double ChangeShare = 0.1;

    /// <summary>A shown value is never replaced more often than this.</summary>
    public static readonly TimeSpan ChangeInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Relative spread of the measured rates above which the estimate is shown as a range.
    /// </summary>
    public const double RangeSpread = 0.25;

    /// <summary>A job out past double its expected time is announced to the operator.</summary>
    public const double OverdueMultiple = 2;

    // Span and item count the measured rates are taken over.
    private static readonly TimeSpan RateMinSpan = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RateMaxSpan = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Used by ItemsRate only; the hashing rate passes its own byte minimum in this position
    /// instead.
    /// </summary>
    private const int RateMinItems = 10;

    /// <summary>Assumed cost of a page whose OCR text comes from the cache.</summary>
    public static readonly TimeSpan CachedOcrCost = TimeSpan.FromMilliseconds(5);

    /// <summary>
    /// Read for the worker count, whether OCR may run, whether a text step follows rendering, the
    /// text source and the OCR job timeout.
    /// </summary>
    private readonly EtaPlan _plan;
    /// <summary>
    /// Every stored timestamp below comes from this clock, so they compare only with each other.
    /// </summary>
    private readonly Func<TimeSpan> _clock;
    /// <summary>
    /// Guards every field that follows; Compute runs only inside it, entered from Update.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Holds the work vectors of the current step's rate window and is reset on each step change or
    /// restart.
    /// </summary>
    private readonly RateHistory _history = new();
    /// <summary>
    /// Hashed bytes get a separate history because hashing runs alongside the steps; a step change
    /// does not reset it.
    /// </summary>
    private readonly RateHistory _hashing = new();
    /// <summary>
    /// Smooths only the final estimate built in ItemStep; OtherStep's hashing time is shown
    /// unsmoothed.
    /// </summary>
    private readonly Smoother _shown = new();

    private OcrForecast? _forecast;
    /// <summary>
    /// The step the rate window belongs to; a snapshot with a different step resets the window.
    /// </summary>
    private ExportStep? _step;
    /// <summary>
    /// Start time and progress count of the window, which the warm-up test in ItemStep measures
    /// from.
    /// </summary>
    private TimeSpan _windowStart;
    private int _windowStartDone;
    /// <summary>
    /// Highest progress count seen in the step and when it was reached; the stall test counts time
    /// from that moment.
    /// </summary>
    private int _lastDone = -1;
    /// <summary>
    /// The reason shown while re-estimating, kept until warm-up ends.
    /// </summary>
    private EtaRestartReason? _restart;
    /// <summary>
    /// A restart that has been requested but not yet applied; Compute consumes it on its next pass.
    /// </summary>
    private EtaRestartReason? _pendingRestart;
    private TimeSpan _lastProgressAt;
    private TimeSpan? _lastUpdate;
    /// <summary>
    /// False makes TrackHashing reset the hashing history on its next reading instead of adding to
    /// it.
    /// </summary>
    private bool _hashingStarted;
    /// <summary>
    /// Count and total length of the long update gaps set aside, reported with every reading after
    /// a step starts.
    /// </summary>
    private int _gaps;
    private TimeSpan _gapTime;
    private EtaReading _current = EtaReading.NotStarted;

    /// <param name="clock">Elapsed time source. Defaults to a monotonic stopwatch; tests pass a fake one.</param>
    public EtaEstimator(EtaPlan plan, Func<TimeSpan>? clock = null)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        if (clock is null)
        {
            // Without a supplied clock, construction time becomes elapsed zero.
            var watch = Stopwatch.StartNew();
            clock = () => watch.Elapsed;
        }
        _clock = clock;
    }

    /// <summary>
    /// Page-cost forecast shared with the run. Takes effect on the next <see cref="Update"/>.
    /// </summary>
    /// <remarks>
    /// Lives behind the lock so the run thread can set it while the view reads it on the UI thread.
    /// </remarks>
    public OcrForecast? Forecast
    {
        get { lock (_gate) { return _forecast; } }
        set { lock (_gate) { _forecast = value; } }
    }

    /// <summary>Current reading; <see cref="EtaReading.NotStarted"/> before the first <see cref="Update"/>.</summary>
    /// <remarks>Behind the lock for the same reason as <see cref="Forecast"/>.</remarks>
    public EtaReading Current { get { lock (_gate) return _current; } }

    /// <summary>
    /// Restarts the rate window for a production event the telemetry does not show.<br/>
    /// The estimator stays reason-blind, so the same call is the right response to anything that
    /// changes the work.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="reason"/> is not a member of the enumeration.</exception>
    public void RestartRateWindow(EtaRestartReason reason)
    {
        // Checked before the lock is taken, so an invalid value never becomes pending.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown restart reason.");
        }
        // The window restarts on the next Update.
        lock (_gate) { _pendingRestart = reason; }
    }

    /// <summary>
    /// Recomputes the displayed estimate from the latest telemetry snapshot.
    /// </summary>
    /// <param name="input">Current snapshot, pool statistics, activity and cancelation flag.</param>
    /// <remarks>
    /// Throws only for a null <paramref name="input"/> or its null snapshot, because that is a
    /// wiring bug rather than a run state to report.
    /// </remarks>
    public EtaReading Update(EtaInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Telemetry);

        // Compute reads and writes all estimator state, so both the computation and the stored
        // reading stay under one lock. A concurrent Forecast set waits until the computation ends.
        lock (_gate)
        {
            _current = Compute(input);
            return _current;
        }
    }

    private EtaReading Compute(EtaInput input)
    {
        // Read once, so every comparison in this pass uses the same instant.
        TimeSpan now = _clock();
        ExportTelemetrySnapshot t = input.Telemetry;

        // A wide gap between readings is measured rather than rated: counting it as work would
        // drag the rate towards zero, so the stretch is set aside and the window restarts at its end.
        if (_lastUpdate is { } prior && now - prior > MaxUpdateGap && !t.Finished && t.Step is not null)
        {
            // Example: readings at 20 s and 35 s while a step runs make a 15 s gap. _gaps becomes
            // 1, _gapTime becomes 15 s, and a Gap restart is queued. If another reason is already
            // pending, that reason is kept.
            _gaps++;
            _gapTime += now - prior;
            _pendingRestart ??= EtaRestartReason.Gap;
        }
        // Set even for finished or unstarted snapshots, so a gap is always measured between
        // consecutive calls.
        _lastUpdate = now;

        // Checked before cancellation, so a run that completes while stopping reads as finished.
        if (t.Finished)
        {
            return new EtaReading
            {
                State = EtaState.Finished,
                Step = t.Step,
                Remaining = TimeSpan.Zero,
                Gaps = _gaps,
                GapTime = _gapTime,
            };
        }

        if (input.Cancelling)
        {
            return new EtaReading
            {
                State = EtaState.Cancelling,
                Step = t.Step,
                Text = "Stopping… workers stop within a few seconds",
                Gaps = _gaps,
                GapTime = _gapTime,
            };
        }

        // With no step yet, the plain NotStarted reading is returned, without gap totals.
        if (t.Step is not { } step)
        {
            return EtaReading.NotStarted;
        }

        // The vector feeds the rate history; done and total are the simple counts used for warm-up
        // and display.
        WorkVector work = WorkOf(step, t);
        var (done, total) = t.Progress(step);

        // On a step change the window restarts and consumes any pending reason as its own. The
        // smoother is not reset here, so the shown value carries into the new step until the
        // change rules accept a new one.
        if (step != _step)
        {
            _step = step;
            _history.Reset(now, work);
            (_windowStart, _windowStartDone) = (now, done);
            _restart = _pendingRestart;
            _pendingRestart = null;
            (_lastProgressAt, _lastDone) = (now, done);
        }
        else if (_pendingRestart is { } restart)
        {
            // A restart within the same step also resets the window start, so warm-up begins again
            // from the current count.
            _history.Reset(now, work);
            (_windowStart, _windowStartDone) = (now, done);
            _restart = restart;
            _pendingRestart = null;
            // A projection built on the old work must not hold back the new one.
            _shown.Reset();
            // A gap leaves the hashing work unchanged. Any other reason makes TrackHashing restart
            // the hashing history later in this same pass.
            if (restart != EtaRestartReason.Gap)
            {
                _hashingStarted = false;
            }
        }
        else
        {
            // Only passes with no reset extend the window; on a reset pass the snapshot becomes
            // the window's first point.
            _history.Add(now, work);
        }

        // Progress time moves only when the count rises; a count that stays flat or drops leaves
        // the stall clock running.
        if (done > _lastDone)
        {
            (_lastDone, _lastProgressAt) = (done, now);
        }

        // Runs on every pass whatever the step, since the Finishing step can still be waiting for
        // hashes.
        TrackHashing(now, t.SourceHashing);

        // Both branches build readings without step fields; the with-expression stamps the step,
        // counts and gap totals onto every result, including the Starting reading.
        return (step switch
        {
            ExportStep.Pdfs or ExportStep.Text => ItemStep(input, step, done, total, now),
            _ => OtherStep(input, step, done, total),
        }) with { Step = step, StepDone = done, StepTotal = total, Gaps = _gaps, GapTime = _gapTime };
    }

    /// <summary>
    /// Maps a snapshot to the step's progress vector. Only the text step fills all three parts.
    /// Example: 40 text-layer pages with OcrDone 12, of which 5 came from the cache, and 1 failure
    /// give (40, 8, 5). Steps not listed give the zero vector.
    /// </summary>
    private static WorkVector WorkOf(ExportStep step, ExportTelemetrySnapshot t) => step switch
    {
        ExportStep.Sources => new WorkVector(t.SourcesRead, 0, 0),
        ExportStep.Pdfs => new WorkVector(t.PdfPagesWritten, 0, 0),
        // Pages with a text layer, pages that went through OCR (failures included), and
        // pages whose OCR text came from the cache.
        ExportStep.Text => new WorkVector(
            t.TextLayerPages,
            t.OcrDone - t.OcrFromCache + t.OcrFailed,
            t.OcrFromCache),
        ExportStep.LoadFiles => new WorkVector(t.LoadFileRecords, 0, 0),
        _ => default,
    };

    /// <summary>Feeds hashed bytes into their own rate history, starting it on the first reading.</summary>
    private void TrackHashing(TimeSpan now, ExportSourceHashing? hashing)
    {
        // A missing hashing snapshot leaves the history untouched, so hashing that reappears
        // continues from its earlier points.
        if (hashing is not { } h)
        {
            return;
        }
        var work = new WorkVector(h.BytesDone, 0, 0);
        if (!_hashingStarted)
        {
            _hashing.Reset(now, work);
            _hashingStarted = true;
        }
        else
        {
            _hashing.Add(now, work);
        }
    }

    /// <summary>Remaining hashing time; null while the rate is not settled or hashing has not run.</summary>
    private TimeSpan? HashingLeft(ExportSourceHashing? hashing)
    {
        // Requires unfinished hashing, a started history and a positive rate. The rate comes from
        // the same call ItemsRate makes, with 1024 × 1024 bytes as the minimum in place of an item
        // count. Example: 600,000,000 bytes left at 50,000,000 bytes/s gives 12 s.
        if (hashing is not { Complete: false } h || !_hashingStarted
            || _hashing.ItemsPerSecond(RateMinSpan, 1024.0 * 1024, RateMaxSpan) is not { } rate
            || rate <= 0)
        {
            return null;
        }
        return Seconds((h.BytesTotal - h.BytesDone) / rate);
    }

    private EtaReading OtherStep(EtaInput input, ExportStep step, int done, int total)
    {
        ExportTelemetrySnapshot t = input.Telemetry;

        // The activity's own clock when there is one, else the step's.
        TimeSpan elapsed = t.ActivityElapsed ?? StepElapsed(t, step);
        // This is the current culture, so counts are grouped the way the user's
        // settings group them.
        CultureInfo culture = CultureInfo.CurrentCulture;
        string N(long value) => value.ToString("N0", culture);

        TimeSpan? hashingLeft = null;
        string text;
        switch (step)
        {
            // The startup text replaces the count only while nothing has been read and workers are
            // still starting. The reading returns early, without an elapsed time.
            case ExportStep.Sources when done == 0
                && StartingText(input) is string starting:
                return new EtaReading { State = EtaState.Starting, Text = starting };

            case ExportStep.Sources:
                text = $"Reading source metadata ({N(done)} of {N(total)})";
                break;

            // Any activity other than the plain writing line owns the text.
            case ExportStep.LoadFiles:
                // A null activity or the exact plain writing text shows counts, e.g. "Writing the
                // load files (12 of 30 documents)". Any other activity text is shown alone.
                text = t.Activity is { } activity && activity != "Writing the load files"
                    ? activity
                    : $"Writing the load files ({N(done)} of {N(total)} {(total == 1 ? "document" : "documents")})";
                break;

            case ExportStep.Combine:
                text = t.Activity ?? "Writing the combined PDF";
                break;

            case ExportStep.Portfolio:
                text = $"{t.Activity ?? "Writing the PDF portfolio"} ({N(done)} of {N(total)} {(total == 1 ? "document" : "documents")})";
                break;

            case ExportStep.Finishing:
                text = t.Activity ?? "Finishing";
                // Only this exact waiting text adds the hash counts, the byte part and a hashing
                // time left.
                if (text == "Waiting for the source hashes"
                    && t.SourceHashing is { } hashing)
                {
                    text += $" ({N(hashing.Done)} of {N(hashing.Total)}{EtaText.Bytes(hashing, culture)})";
                    hashingLeft = HashingLeft(hashing);
                }
                break;

            // Any step without its own case reads as checking the settings.
            default:
                text = "Checking the production settings";
                break;
        }

        // Example: "Writing the combined PDF · <elapsed>". When hashing time is known, a third
        // part adds the time left.
        string line = $"{text} · {EtaText.Elapsed(elapsed)}" +
                      (hashingLeft is { } left ? $" · about {EtaText.Duration(left)} left" : "");

        // Only source reads and load-file records are counted items with a measured rate.
        var readingSources = step == ExportStep.Sources;
        var loadFiles = step == ExportStep.LoadFiles;
        // Steps other than sources and load files carry a pp/s unit with a null rate.
        return new EtaReading
        {
            State = EtaState.Working,
            Text = line,
            Remaining = hashingLeft,
            ItemsPerSecond = readingSources || loadFiles ? ItemsRate() : null,
            RateUnit = loadFiles ? "docs/s" : readingSources ? "sources/s" : "pp/s",
        };
    }

    /// <summary>
    /// Checks run in this order: startup text before anything moves, then the tail when every
    /// remaining item is held by a worker, then a stall, then warm-up. Last comes the rate estimate
    /// plus the forecast text time, raised to the hashing time when that is longer and passed
    /// through the smoother.
    /// </summary>
    private EtaReading ItemStep(EtaInput input, ExportStep step, int done, int total, TimeSpan now)
    {
        ExportTelemetrySnapshot t = input.Telemetry;
        // Missing timings fall back to the empty set, so the code below never checks the timings
        // object itself for null.
        EtaJobTimings timings = input.JobTimings ?? EtaJobTimings.Empty;
        double? itemsPerSecond = ItemsRate();
        // Counted from the last progress rise recorded by Compute, or from the step change.
        TimeSpan sinceProgress = now - _lastProgressAt;

        // True when no text step follows this one.
        bool ownsTextLayer = step == ExportStep.Text || !_plan.WritesText;
        var inFlight = InFlight(input.Activity, step);
        // Rendering counts PDF files still to write; the text step counts pages. Example: an empty
        // queue, 2 files left and 3 render jobs held means the step is in its tail.
        int remainingItems = step == ExportStep.Pdfs
            ? t.PdfFiles - t.PdfFilesWritten
            : t.Pages - t.TextPagesDone;

        // Nothing is queued and every remaining item is already held by a worker: the step is in its tail.
        bool allInFlight = input.Pool is { QueuedExport: 0 }
            && inFlight.Count > 0
            && remainingItems <= inFlight.Count;

        // The forecast's description is attached only when the plan may OCR.
        string? basis = _plan.MayOcr ? _forecast?.Describe() : null;
        var reading = new EtaReading
        {
            ItemsPerSecond = itemsPerSecond,
            RateUnit = "pp/s",
            NoProgressFor = sinceProgress,
            Basis = basis,
        };

        // With nothing done and no job held, the startup text wins. If no worker is starting, the
        // later checks run on zero progress.
        if (done == 0 && inFlight.Count == 0)
        {
            // Before the first item lands, name what the pool is doing instead of estimating.
            if (StartingText(input) is string starting)
            {
                return reading with { State = EtaState.Starting, Text = starting };
            }
        }

        // Example: total 1,000, 8 items done in the window after 6 s. Eight meets the minimum of 3
        // but neither 20 nor 1% of 1,000, which is 10, so the window is still warming; it counts
        // as warmed at 10 items. For a total of 100, three items after 5 s are enough.
        TimeSpan warmedFor = now - _windowStart;
        int itemsDone = done - _windowStartDone;
        bool warmedUp = warmedFor >= WarmUpTime && itemsDone >= WarmUpMinItems &&
                        (itemsDone >= WarmUpItems || itemsDone >= WarmUpShare * total);

        // Before warm-up the per-page cost is not measured, so document jobs get no expected duration.
        Model model = StepModel(step, t, timings, input);
        if (!warmedUp)
        {
            model = model with { PerPageSeconds = null };
        }

        // The tail goes ahead of the stall and warm-up checks, but only when no text step follows.
        // A render tail before text falls through, so the future text time is still added.
        if (allInFlight && ownsTextLayer)
        {
            return TailReading(reading, step, t, inFlight, model);
        }

        // A stall is a job far past what its step's jobs typically take, and never less than
        // StallMinimum.
        TimeSpan stallThreshold = StallMinimum;
        // Example: a 4 s median gives a 20 s threshold. A 2 s median gives 10 s, which
        // StallMinimum raises to 15 s.
        if (StepJobMedian(step, timings, inFlight) is { } stepMedian)
        {
            stallThreshold = Max(stallThreshold, stepMedian * StallJobMultiple);
        }

        // Stalls are not reported in the tail. The longest-running held job is named, with its
        // slot shown counting from 1.
        if (!allInFlight && inFlight.Count > 0 && sinceProgress >= stallThreshold)
        {
            (int slot, WorkerJobInfo worker) = Longest(inFlight);
            string text = $"No progress for {EtaText.Elapsed(sinceProgress)}" +
                          $" · W{slot + 1} has been {EtaText.Doing(worker, false)} for " +
                          $"{EtaText.Elapsed(worker.Elapsed)}" +
                          OcrGivesUp(worker);
            return reading with { State = EtaState.Stalled, Text = text, Job = worker, JobSlot = slot };
        }

        // Comes after the stall check, so a stall is reported even while the window is still
        // warming up.
        if (!warmedUp)
        {
            return _restart is { } restart
                ? reading with { State = EtaState.ReEstimating, Text = EtaText.ReEstimating(restart) }
                : reading with { State = EtaState.Estimating, Text = "Estimating…" };
        }
        // Cleared once warmed, so a later window without a reason reads as plain Estimating.
        _restart = null;

        (double Low, double High)? range = null;
        string? partialNote = model.Note;
        double seconds;

        if (allInFlight)
        {
            // A render tail before a text step lands here: the longest expected time still owed,
            // or zero when no held job has an expected time.
            seconds = TailSeconds(inFlight, model) ?? 0;
        }
        else if (model.Rate is not { } rate || rate <= 0)
        {
            return reading with { State = EtaState.Estimating, Text = "Estimating…" };
        }
        else
        {
            // Example: 300 units of work left at 6 per second gives 50 s.
            seconds = model.WorkLeft / rate;

            // A spread above RangeSpread with a positive low rate becomes a range that always
            // contains the point rate. Example: work 300, rate 6, spread 4 to 8 gives 37.5 s to 75
            // s.
            if (_history.Spread(model.Weights, 4) is { Relative: > RangeSpread, Low: > 0 } spread)
            {
                range = (model.WorkLeft / Math.Max(spread.High, rate), model.WorkLeft / Math.Min(spread.Low, rate));
            }
        }

        // When a text step follows the render step, its forecast time is added on.
        double textSeconds = 0;
        if (step == ExportStep.Pdfs && _plan.WritesText)
        {
            var (futureSeconds, note) = FutureText(t, timings, input);
            textSeconds = futureSeconds;
            // The step's own note takes precedence over the future-text note.
            partialNote ??= note;
        }

        double estimate = seconds + textSeconds;
        (double Low, double High)? bounds = range is { } r ? (r.Low + textSeconds, r.High + textSeconds) : null;

        // Hashing that outlasts the estimate sets it, and the range no longer applies.
        if (HashingLeft(t.SourceHashing) is { } hashingLeftTime && hashingLeftTime.TotalSeconds > estimate)
        {
            // Example: 40 s of estimated work with 90 s of hashing left shows 90 s as a single
            // figure.
            estimate = hashingLeftTime.TotalSeconds;
            bounds = null;
        }

        (TimeSpan left, TimeSpan? low, TimeSpan? high) = _shown.Next(now, Seconds(estimate),
            bounds is { } b ? Seconds(b.Low) : null,
            bounds is { } c ? Seconds(c.High) : null);

        // A range is shown only when both bounds come back from the smoother.
        string duration = low is { } lowValue && high is { } highValue
            ? EtaText.Range(lowValue, highValue)
            : EtaText.Duration(left);
        // A note means part of the work is not counted, so the figure reads as a lower bound.
        string result = partialNote is null
            ? $"About {duration} left"
            : $"At least {duration} left · {partialNote}";
        return reading with
        {
            State = EtaState.Estimate,
            Text = result,
            Remaining = left,
            RemainingLow = low,
            RemainingHigh = high,
            IsPartial = partialNote is not null,
            PartialNote = partialNote,
        };
    }

    /// <summary>
    /// Rate model for a production step.
    /// </summary>
    /// <remarks>
    /// Rendering counts pages written per second. The text step weighs its remaining pages by their
    /// text, OCR and cache costs when those are known, and otherwise counts pages.
    /// </remarks>
    private Model StepModel(ExportStep step, ExportTelemetrySnapshot t,
        EtaJobTimings timings, EtaInput input)
    {
        int parallelism = Parallelism(input);

        if (step == ExportStep.Pdfs)
        {
            // The render rate weighs only the first part, which WorkOf fills with PDF pages
            // written.
            var unitText = new WorkVector(1, 0, 0);
            double? pagesPerSecond = _history.WeightedRate(unitText);

            // Assumes the workers share the pages. Example: 4 workers at 2 pages/s give 2 s per
            // page of a document job.
            double? perPage = pagesPerSecond is { } r && r > 0 ? parallelism / r : null;
            return new Model(unitText, t.Pages - t.PdfPagesWritten, pagesPerSecond, perPage, null, null, null);
        }
        else
        {
            (double? PageMean, double? OcrMean, double? CachedMean) costs = TextCosts(timings);
            // Pages left never go below zero, even if the counters overshoot.
            int pagesLeft = Math.Max(0, t.Pages - t.TextPagesDone);
            WorkVector? split = TextSplit(t.TextPagesDone, pagesLeft, t);
            // Unknown means become zero weights here; the weighted path runs only after Known
            // accepts the costs.
            var unitCosts = new WorkVector(costs.PageMean ?? 0, costs.OcrMean ?? 0, costs.CachedMean ?? 0);
            WorkVector recent = _history.RecentWork();

            // The cost-weighted path runs only when Known accepts the costs for both the remaining
            // split and the recent window work; otherwise pages are counted.
            if (split is { } known && Known(costs, known) && Known(costs, recent))
            {
                double workLeft = known.Weighted(unitCosts);
                double? itemRate = _history.WeightedRate(unitCosts);
                // Work left is in seconds of cost. With no weighted rate, or recent work that
                // weighs nothing, the rate falls back to the parallelism, as if each worker
                // cleared one second of cost per second.
                if (itemRate is not > 0 || recent.Weighted(unitCosts) <= 0)
                {
                    itemRate = parallelism;
                }
                return new Model(unitCosts, workLeft, itemRate, null, timings.TextLayerMean, timings.OcrMean, null);
            }

            // In this fallback every kind of page counts as one.
            var pages = new WorkVector(1, 1, 1);
            // The note appears when the split expects OCR pages, more than half a page, but no OCR
            // mean exists yet.
            string? note = split is { B: > .5 } && costs.OcrMean is null
                ? "OCR time estimated once OCR starts"
                : null;

            return new Model(pages, pagesLeft, _history.WeightedRate(pages), null, timings.TextLayerMean, timings.OcrMean, note);
        }
    }

    /// <summary>
    /// Text-step time still to spend after rendering, counted from the forecast split of all pages,
    /// and the note saying what it could not count.
    /// </summary>
    private (double Seconds, string? Note) FutureText(ExportTelemetrySnapshot t, EtaJobTimings timings,
        EtaInput input)
    {
        // Without a split nothing is added, and the note says why.
        if (TextSplit(0, t.Pages, t) is not { } split)
        {
            return (0, "OCR share estimated once the text step starts");
        }

        (double? pageMean, double? ocrMean, double? cachedMean) = TextCosts(timings);

        double seconds = 0;
        string? note = null;

        // Adds one part's cost or keeps the first missing reason; half a page or less counts as
        // none.
        void Add(double pages, double? cost, string missing)
        {
            if (pages <= .5)
            {
                return;
            }
            if (cost is { } c)
            {
                seconds += pages * c;
            }
            else
            {
                note ??= missing;
            }
        }

        // Set before the Add calls, so the OCR note takes precedence over a missing text-time note
        // from the first part.
        if (split.B > .5 && timings.OcrMean is null)
        {
            note = "OCR time estimated once OCR starts";
        }
        Add(split.A, pageMean, "text time estimated once the text step starts");
        Add(split.B, ocrMean, "OCR time estimated once OCR starts");
        Add(split.C, cachedMean, "text time estimated once the text step starts");

        // Example: 200 plain pages at 0.5 s and 50 OCR pages at 4 s make 300 s; with 4 workers
        // that is 75 s.
        return (seconds / Parallelism(input), note);
    }

    /// <summary>Per-page cost in seconds of a text page, an OCR page and a cached OCR page for the plan's text source; null where no mean is known.</summary>
    private (double? PageMean, double? OcrMean, double? CachedMean) TextCosts(EtaJobTimings timings)
    {
        double? pageMean = timings.TextLayerMean?.TotalSeconds;
        double? ocrMean = timings.OcrMean?.TotalSeconds;
        double cachedMean = CachedOcrCost.TotalSeconds;
        // OcrAll makes plain pages free, charges uncached pages the OCR mean and cached pages
        // the fixed cached cost. TextLayerOnly charges only the text-layer mean. Any other source
        // adds the text-layer cost to OCR and cached pages, and a null mean makes its sum null.
        return _plan.TextSource switch
        {
            TextSource.OcrAll => (0, ocrMean, cachedMean),
            TextSource.TextLayerOnly => (pageMean, null, null),
            _ => (pageMean, pageMean + ocrMean, pageMean + cachedMean),
        };
    }

    /// <summary>
    /// How the remaining text work splits by cost: pages written without OCR, pages that need
    /// OCR, and pages whose OCR text is cached.
    /// </summary>
    /// <returns>
    /// Null when no source answers how a page's text exists, which leaves the caller to count
    /// pages instead of assuming OCR.
    /// </returns>
    private WorkVector? TextSplit(int from, int pagesLeft, ExportTelemetrySnapshot t)
    {
        // No pages left gives the zero vector rather than null, so callers see known, empty work.
        if (pagesLeft <= 0)
        {
            return default(WorkVector);
        }
        if (!_plan.MayOcr)
        {
            return new WorkVector(pagesLeft, 0, 0);
        }
        // Copied once into a local; the field is written only under the lock, which the caller
        // already holds.
        OcrForecast? forecast = _forecast;
        // The forecast's proportions are rescaled to the real count. Example: 60 plain, 30 OCR and
        // 10 cached pages from here, with 50 pages left, give a factor of 0.5 and a split of (30,
        // 15, 5).
        if (forecast is { HasEstimate: true })
        {
            (double plain, double ocr, double cached) = forecast.RemainingFrom(from);
            double left = plain + ocr + cached;
            return left > 0
                ? new WorkVector(plain, ocr, cached) * (pagesLeft / left)
                : new WorkVector(pagesLeft, 0, 0);
        }
        // Without a forecast, the text step's observed mix is projected once its Items reach
        // WarmUpMinItems.
        var observed = WorkOf(ExportStep.Text, t);
        if (t.Step == ExportStep.Text && observed.Items >= WarmUpMinItems)
        {
            return observed * (pagesLeft / observed.Items);
        }
        return null;
    }

    /// <summary>Worker parallelism that the pool currently permits for exports.</summary>
    private int Parallelism(EtaInput input)
    {
        // Example: 8 planned workers and an export limit of 3 give 3. A zero limit is ignored, and
        // 0 planned workers count as 1.
        int effective = Math.Max(1, _plan.Workers);
        if (input.Pool is { ExportLimit: > 0 } pool)
        {
            effective = Math.Min(effective, pool.ExportLimit);
        }
        return Math.Max(1, effective);
    }

    /// <summary>
    /// Last jobs of a step: nothing remains queued, so the number is the longest in-flight job still
    /// owed. Past <see cref="OverdueMultiple"/> times its expected time a job is announced instead.
    /// </summary>
    private EtaReading TailReading(EtaReading reading, ExportStep step, ExportTelemetrySnapshot t,
        List<(int Slot, WorkerJobInfo Job)> inFlight, Model model)
    {
        (int Slot, WorkerJobInfo Job)? overdue = null;
        // Keeps the held job furthest past OverdueMultiple times its expected time. With an
        // expected 10 s a job is overdue only after 20 s, and among several the longest-running
        // wins.
        foreach (var entry in inFlight)
        {
            if (Expected(entry.Job, model) is not { } expected || entry.Job.Elapsed <= expected * OverdueMultiple)
            {
                continue;
            }
            if (overdue is not { } prior || entry.Job.Elapsed > prior.Job.Elapsed)
            {
                overdue = entry;
            }
        }

        // With no expected time at all, the longest-running job is named.
        TimeSpan? tail = TailSeconds(inFlight, model) is { } tailSeconds ? Seconds(tailSeconds) : null;
        // With no expected time for any job, the longest-running one is announced as overdue.
        if (overdue is null && tail is null)
        {
            overdue = Longest(inFlight);
        }
        if (overdue is { } late)
        {
            string text = $"{Capitalize(EtaText.Doing(late.Job, true))} · {EtaText.Elapsed(late.Job.Elapsed)} so far" +
                          (late.Job.Elapsed >= StallMinimum ? OcrGivesUp(late.Job) : "");
            return reading with { State = EtaState.Overdue, Text = text, Job = late.Job, JobSlot = late.Slot };
        }

        int itemsLeft = step == ExportStep.Pdfs
            ? t.PdfFiles - t.PdfFilesWritten
            : t.Pages - t.TextPagesDone;
        // At least one item is reported even when the counters already show none left.
        itemsLeft = Math.Max(1, itemsLeft);
        CultureInfo culture = CultureInfo.CurrentCulture;
        string remaining;
        if (step == ExportStep.Pdfs)
        {
            // When every document is its own PDF file, the text speaks of documents.
            bool perDocument = t.PdfFiles == t.Documents;
            // Page count of the largest document still being written.
            string largest = inFlight.Select(entry => entry.Job)
                .Where(job => job.PageCount is not null)
                .MaxBy(job => job.PageCount!.Value)?.PageCount is { } owedPages
                ? EtaText.Pages(owedPages, culture)
                : "";
            remaining = itemsLeft == 1
                ? $"Finishing the last {(perDocument ? "document" : "PDF file")}" +
                  (largest.Length > 0 ? $" ({largest})" : "")
                : $"Finishing the last {itemsLeft.ToString("N0", culture)} " +
                  $"{(perDocument ? "documents" : "PDF files")}" +
                  (largest.Length > 0 ? $" (largest {largest})" : "");
        }
        else
        {
            remaining = $"Finishing the last {(itemsLeft == 1 ? "page" : $"{itemsLeft.ToString("N0", culture)} pages")}";
        }
        (int Slot, WorkerJobInfo Job) worker = Longest(inFlight);
        // Remaining is the longest expected time still owed, not smoothed; it is null when no job
        // has an expected duration.
        return reading with
        {
            State = EtaState.Tail,
            Text = remaining + (tail is { } t2 ? $" · about {EtaText.Duration(t2)}" : ""),
            Remaining = tail,
            Job = worker.Job,
            JobSlot = worker.Slot,
        };
    }

    /// <summary>
    /// Seconds until the last in-flight job is expected to be done. Null when no in-flight job has
    /// an expected duration.
    /// </summary>
    private static double? TailSeconds(List<(int Slot, WorkerJobInfo Job)> inFlight, Model model)
    {
        double? longest = null;
        foreach ((_, WorkerJobInfo job) in inFlight)
        {
            if (Expected(job, model) is not { } expected)
            {
                continue;
            }
            // A job past its expected time counts as zero left. Example: jobs expected at 30 s and
            // 12 s, running for 10 s and 11 s, leave 20 s and 1 s, so the tail is 20 s.
            double left = Math.Max(0, (expected - job.Elapsed).TotalSeconds);
            longest = Math.Max(longest ?? 0, left);
        }
        return longest;
    }

    /// <summary>The rate model's expected duration for a job of this kind; null when the model has none.</summary>
    private static TimeSpan? Expected(WorkerJobInfo job, Model model) => job.Kind switch
    {
        WorkerJobKind.WriteDocument when model.PerPageSeconds is { } perPage
            && job.PageCount is { } pages => Seconds(perPage * Math.Max(1, pages)),
        WorkerJobKind.Ocr => model.OcrJob,
        WorkerJobKind.ExtractText => model.TextLayerJob,
        _ => null,
    };

    /// <summary>
    /// Typical finished-job duration of the work the current step still owes. PDF jobs follow the
    /// document writer; text-layer jobs follow OCR while it is actually running.
    /// </summary>
    private static TimeSpan? StepJobMedian(ExportStep step, EtaJobTimings timings,
        List<(int Slot, WorkerJobInfo Job)> inFlight) => step switch
        {
            ExportStep.Pdfs => timings.WriteDocumentMedian,
            _ => inFlight.Any(e => e.Job.Kind == WorkerJobKind.Ocr)
                ? timings.OcrMedian ?? timings.TextLayerMedian
                : timings.TextLayerMedian,
        };

    /// <summary>Export jobs the workers currently hold that are doing work for this step.</summary>
    private static List<(int Slot, WorkerJobInfo Job)> InFlight(IReadOnlyList<WorkerActivity>? activity,
        ExportStep step)
    {
        var jobs = new List<(int, WorkerJobInfo)>();
        if (activity is null)
        {
            return jobs;
        }
        foreach (var slot in activity)
        {
            // Only export jobs that have not been canceled count.
            if (slot.Job is not { Priority: JobPriority.Export, Canceled: false } job)
            {
                continue;
            }
            // The render step takes document image jobs; the text step takes text-layer and OCR
            // jobs.
            bool forStep = step == ExportStep.Pdfs
                ? job.Kind == WorkerJobKind.WriteDocument
                : job.Kind is WorkerJobKind.ExtractText or WorkerJobKind.Ocr;
            if (forStep)
            {
                jobs.Add((slot.Slot, job));
            }
        }
        return jobs;
    }

    /// <summary>Longest-running job. Callers pass a non-empty list.</summary>
    private static (int Slot, WorkerJobInfo Job) Longest(List<(int Slot, WorkerJobInfo Job)> jobs) =>
        jobs.MaxBy(e => e.Job.Elapsed);

    /// <summary>Adds the OCR retry note on OCR jobs.</summary>
    private string OcrGivesUp(WorkerJobInfo job)
    {
        // Names the plan's job timeout, after which the retry happens.
        return job.Kind == WorkerJobKind.Ocr
            ? $" · the engine retries once after {EtaText.Duration(_plan.JobTimeout)}"
            : "";
    }

    /// <summary>Steady items-per-second over the measurement window; see <see cref="RateHistory.ItemsPerSecond"/>.</summary>
    private double? ItemsRate() => _history.ItemsPerSecond(RateMinSpan, RateMinItems, RateMaxSpan);

    /// <summary>Seconds as a span, clamped to between zero and 30 days; a non-finite value reads as 30 days.</summary>
    private static TimeSpan Seconds(double seconds)
    {
        // Infinite or NaN values, such as work divided by a zero rate, become the 30-day cap.
        if (!double.IsFinite(seconds))
        {
            return TimeSpan.FromDays(30);
        }
        return TimeSpan.FromSeconds(Math.Clamp(seconds, 0, TimeSpan.FromDays(30).TotalSeconds));
    }

    /// <summary>What shows while workers are still starting, or null when none are.</summary>
    private string? StartingText(EtaInput input)
    {
        if (input.Pool is not { } pool || pool.Starting <= 0)
        {
            return null;
        }
        // Startup is described against the larger of the planned and pool worker counts.
        return WorkerStartupText.Describe(pool, Math.Max(_plan.Workers, pool.Workers));
    }

    /// <summary>Running time of <paramref name="step"/>, measured from its own start.</summary>
    private static TimeSpan StepElapsed(ExportTelemetrySnapshot t, ExportStep step) =>
        t.Timing(step)?.Started is { } started
            ? Max(TimeSpan.Zero, t.Elapsed - started)
            : TimeSpan.Zero;

    /// <summary>Longer of two spans.</summary>
    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>Uppercase first character; the activity text is composed mid-sentence.</summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>Rate model and expected durations of one production step, with the note shown when part of the work cannot be measured.</summary>
    private readonly record struct Model(
        WorkVector Weights,
        double WorkLeft,
        double? Rate,
        double? PerPageSeconds,
        TimeSpan? TextLayerJob,
        TimeSpan? OcrJob,
        string? Note);

    /// <summary>
    /// Keeps the displayed estimate still between updates.<br/>
    /// Between accepted values the shown one counts down. A new value is taken only when it differs
    /// from that countdown by more than <see cref="ChangeShare"/> of it (at least the display unit)
    /// and <see cref="ChangeInterval"/> has passed since the last accepted value.
    /// </summary>
    private sealed class Smoother
    {
        /// <summary>
        /// Last accepted point and bounds, and the time they were accepted.
        /// </summary>
        private TimeSpan _point;
        private TimeSpan? _low, _high;
        private TimeSpan _at;
        private bool _has;

        public void Reset() => _has = false;

        public (TimeSpan Point, TimeSpan? Low, TimeSpan? High) Next(
            TimeSpan now, TimeSpan point, TimeSpan? low, TimeSpan? high)
        {
            // The first value after creation or Reset is taken at once.
            if (_has)
            {
                TimeSpan since = now - _at;
                // Example: 120 s accepted ten seconds ago counts down to 110 s; a value past zero
                // stays at zero.
                TimeSpan Countdown(TimeSpan value) => value > since ? value - since : TimeSpan.Zero;

                (TimeSpan Point, TimeSpan? Low, TimeSpan? High) decayed = (
                    Countdown(_point),
                    _low is { } l ? Countdown(l) : null,
                    _high is { } h ? Countdown(h) : null);
                // The threshold is 10% of the counted-down point, but at least one display unit
                // from EtaText.Unit. Example: at 110 s it is 11 s.
                double threshold = Math.Max(ChangeShare * decayed.Point.TotalSeconds,
                    EtaText.Unit(decayed.Point).TotalSeconds);

                // A bound appearing or disappearing always counts as a change.
                bool Differs(TimeSpan? a, TimeSpan? b)
                    => a.HasValue != b.HasValue
                        || (a is { } x && b is { } y && Math.Abs((x - y).TotalSeconds) > threshold);

                bool changed =
                    Differs(point, decayed.Point) ||
                    Differs(low, decayed.Low) ||
                    Differs(high, decayed.High);

                // Even a large change waits until ChangeInterval has passed since the last
                // accepted value. Until then the countdown is returned and nothing is stored.
                if (!changed || since < ChangeInterval)
                {
                    return decayed;
                }
            }

            // The accepted value restarts the countdown from now.
            _point = point;
            _low = low;
            _high = high;
            _at = now;
            _has = true;
            return (point, low, high);
        }
    }
}
