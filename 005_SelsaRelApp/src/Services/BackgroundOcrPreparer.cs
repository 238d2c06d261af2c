/*
 * Estimates how many of a project's included pages will need OCR before export, and how many of
 * those are already cached. Plan walks the production order once and sorts each page into no-OCR,
 * fresh, cached or unchecked, using background states only when their settings key matches. While
 * doing this it draws a reservoir sample of the unchecked pages. The sampler then checks the
 * sampled pages on parallel workers through the probe. After each result it publishes a new
 * immutable OcrForecast under a lock and raises Changed. Finish marks the last forecast finished
 * and disposes the cancellation source, so Stop after that point does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;

namespace SelsaRel.App.Services {
    /// <summary>
    /// State bound to one exact set of OCR settings. A state map cannot be applied to
    /// settings that only resemble the original: a language or DPI change invalidates it.
    /// </summary>
    public sealed record BackgroundOcrStates(string SettingsKey,
        IReadOnlyDictionary<OcrPageKey, BackgroundPageState> States);

    /// <summary>
    /// A live estimate of the OCR work yet to come: what's known, and what a random sample of
    /// the unchecked pages suggests the rest will add up to.
    /// </summary>
    public sealed class OcrForecast {
        /// <summary>The block size of the fenwick layout; <see cref="OcrForecastSampler"/> aligns its
        /// per-block classification to it.</summary>
        internal const int BlockPages = 64;

        /// <summary>The per-destination page counts over a range of the production order.</summary>
        internal readonly record struct Counts(int NoOcr, int Fresh, int Cached, int Unknown) {
            /// <summary>
            /// Adds field by field, which lets the Layout constructor build running totals one
            /// block at a time.
            /// </summary>
            public static Counts operator +(Counts a, Counts b) => new(
                a.NoOcr + b.NoOcr, a.Fresh + b.Fresh, a.Cached + b.Cached, a.Unknown + b.Unknown);

            /// <summary>
            /// Subtracts field by field; the difference of two prefix entries gives the counts of a
            /// single block or of a suffix of blocks.
            /// </summary>
            public static Counts operator -(Counts a, Counts b) => new(
                a.NoOcr - b.NoOcr, a.Fresh - b.Fresh, a.Cached - b.Cached, a.Unknown - b.Unknown);
        }

        /// <summary>Prefix sums over the production order in <see cref="BlockPages"/> blocks, so the
        /// counts from any ordinal onward are found without re-scanning the whole document.</summary>
        internal sealed class Layout {
            /// <summary>
            /// Holds one more entry than there are blocks: entry k is the sum of blocks 0 to k-1,
            /// and entry 0 stays all zero.
            /// </summary>
            private readonly Counts[] _before;
            /// <summary>
            /// For example, fresh counts of 3, 5 and 2 in three blocks give prefix entries 0, 3, 8
            /// and 10, so Totals.Fresh is 10.
            /// </summary>
            public Layout(TextSource source, Counts[] blocks, int pages, int sampleSize) {
                Source = source;
                Pages = pages;
                SampleSize = sampleSize;
                _before = new Counts[blocks.Length + 1];
                for (var block = 0; block < blocks.Length; block++)
                    _before[block + 1] = _before[block] + blocks[block];
                Totals = _before[^1];
            }

            public TextSource Source { get; }
            public int Pages { get; }
            /// <summary>
            /// The number of sample picks actually drawn, which can be below the requested size
            /// when there are fewer unchecked pages.
            /// </summary>
            public int SampleSize { get; }
            public Counts Totals { get; }

            /// <summary>The counts over the pages at or after <paramref name="ordinal"/>: the whole
            /// document before any has rolled, the remainder of its block as it goes, nothing once it's
            /// all produced.</summary>
            public Counts CountsFrom(int ordinal) {
                // Negative ordinals are treated as nothing produced yet, so the whole document
                // counts.
                if (ordinal <= 0) return Totals;
                if (ordinal >= Pages) return default;
                // Everything after the ordinal's block is exact; only the ordinal's own block is
                // prorated, on the assumption that its counts are spread evenly across its pages.
                var block = ordinal / BlockPages;
                var blockCounts = _before[block + 1] - _before[block];
                // Only the last block can be short. With 150 pages, block 2 holds 150 - 128 = 22
                // pages, so ordinal 140 has done 12/22 of it.
                var blockPages = Math.Min(BlockPages, Pages - block * BlockPages);
                // With 150 pages and ordinal 100, this is block 1 and done = (100 - 64) / 64 =
                // 0.5625, so about 44% of that block's counts are kept.
                var done = (double)(ordinal - block * BlockPages) / blockPages;
                var later = Totals - _before[block + 1];
                return new Counts(later.NoOcr + Remainder(blockCounts.NoOcr, done),
                    later.Fresh + Remainder(blockCounts.Fresh, done),
                    later.Cached + Remainder(blockCounts.Cached, done),
                    later.Unknown + Remainder(blockCounts.Unknown, done));
            }

            /// <summary>
            /// double.Round rounds halves to even, so a block count of 5 with half the block done
            /// keeps 2, not 3.
            /// </summary>
            private static int Remainder(int count, double doneShare) =>
                (int)double.Round(count * (1 - doneShare));
        }
        /// <summary>
        /// The two-sided 95% normal quantile, used by Wilson.
        /// </summary>
        private const double Z95 = 1.96;
        private readonly Layout _layout;

        /// <summary>
        /// Each instance is a frozen snapshot of the sample tallies; the sampler builds a new one
        /// after every result instead of changing an existing one.
        /// </summary>
        internal OcrForecast(Layout layout, int sampled, int sampleNoOcr, int sampleFresh, int sampleCached,
            int sampleFailed, bool sampleFinished) {
            _layout = layout;
            Sampled = sampled;
            SampleNoOcr = sampleNoOcr;
            SampleFresh = sampleFresh;
            SampleCached = sampleCached;
            SampleFailed = sampleFailed;
            SampleFinished = sampleFinished;
        }

        public TextSource Source => _layout.Source;
        public int Pages => _layout.Pages;
        /// <summary>Included pages whose stored text already satisfies the settings.</summary>
        public int KnownNoOcr => _layout.Totals.NoOcr;
        /// <summary>Included pages known to need OCR and not yet cached in this environment.</summary>
        public int KnownFresh => _layout.Totals.Fresh;
        /// <summary>Included pages known to need OCR but already cached.</summary>
        public int KnownCached => _layout.Totals.Cached;
        /// <summary>Included pages classified speculatively; the sample's denominator.</summary>
        public int Unchecked => _layout.Totals.Unknown;
        public int SampleSize => _layout.SampleSize;
        /// <summary>Sample pages classified so far.</summary>
        public int Sampled { get; }
        /// <summary>Sample pages already carrying enough text-layer characters.</summary>
        public int SampleNoOcr { get; }
        /// <summary>Sample pages needing fresh OCR.</summary>
        public int SampleFresh { get; }
        /// <summary>Sample pages whose OCR is cached.</summary>
        public int SampleCached { get; }
        /// <summary>
        /// Sample pages whose check threw. They are left out of Sampled, so they never weigh on the
        /// proportions used for scaling.
        /// </summary>
        public int SampleFailed { get; }
        /// <summary>True once every sampled page has reported.</summary>
        public bool SampleFinished { get; }

        /// <summary>Why the total is what it is.</summary>
        public OcrForecastBasis Basis => Source == TextSource.TextLayerOnly || Pages == 0
            ? OcrForecastBasis.NoOcr
            : Unchecked == 0
                ? OcrForecastBasis.Known
                : Sampled > 0 || Source == TextSource.OcrAll
                    ? OcrForecastBasis.Sample
                    : OcrForecastBasis.Incomplete;

        /// <summary>False only while nothing is known, or about to be checked, of an included page.
        /// An empty project, where OCR is inert, already knows it.</summary>
        public bool HasEstimate => Basis != OcrForecastBasis.Incomplete;

        /// <summary>The projected total OCR pages: the known ones plus an estimate for every unchecked
        /// page. A point figure for every basis.</summary>
        public int OcrPages {
            get {
                // The full-document counts are split, so known pages count exactly and unchecked
                // ones are counted by the sample's proportions.
                var split = Split(_layout.Totals);
                // The sum is rounded once, so this can differ by one from FreshPages +
                // CachedPages: 10.5 fresh and 10.5 cached give 21 here but 10 + 10 separately,
                // because of rounding half to even.
                return (int)Math.Round(split.Fresh + split.Cached);
            }
        }

        /// <summary>How many of <see cref="OcrPages"/> are fresh OCR.</summary>
        public int FreshPages => (int)Math.Round(Split(_layout.Totals).Fresh);

        /// <summary>How many of <see cref="OcrPages"/> are already cached.</summary>
        public int CachedPages => (int)Math.Round(Split(_layout.Totals).Cached);

        /// <summary>Only a sampled guess under <see cref="TextSource.TextLayerWithOcrFallback"/> has an interval; otherwise
        /// both ends are the total.</summary>
        public (int Low, int High) OcrPagesRange {
            get {
                // The known OCR pages count exactly at both ends; only the unchecked share gets an
                // interval.
                var known = KnownFresh + KnownCached;
                // Under Ocr every page needs OCR whatever the sample says, and with nothing to
                // scale or nothing sampled there is no spread, so the point total is returned.
                if (Source != TextSource.TextLayerWithOcrFallback || Unchecked == 0 || Sampled == 0)
                    return (OcrPages, OcrPages);
                // For example, 20 OCR pages out of 100 sampled, with 1000 unchecked, gives rates
                // of about 0.136 to 0.284.
                var (lowRate, highRate) = Wilson(SampleFresh + SampleCached, Sampled, Unchecked);
                // Flooring the low end and ceiling the high end keeps the whole-page range outside
                // the exact interval; with no known pages the example above becomes 136–284.
                return ((int)Math.Floor(known + Unchecked * lowRate), (int)Math.Ceiling(known + Unchecked * highRate));
            }
        }

        /// <summary>An estimate of the counts a document produced only from <paramref name="producedOrdinal"/>
        /// onward will need: exact for the known pages, scaled for the rest.</summary>
        public (double NoOcr, double Fresh, double Cached) RemainingFrom(int producedOrdinal)
            => Split(_layout.CountsFrom(Math.Clamp(producedOrdinal, 0, Pages)));

        public string Describe(IFormatProvider? provider = null) {
            // Numbers follow the user's culture unless a provider is passed in.
            provider ??= System.Globalization.CultureInfo.CurrentCulture;
            string Number(int value) => value.ToString("N0", provider);
            string PageCount(int value) => Number(value) + (value == 1 ? " p" : " pp");
            // Text is tested before the empty case, so a Text project with no pages still reports
            // that only the text layer is used.
            if (Source == TextSource.TextLayerOnly) return "No OCR (text layer only)";
            if (Pages == 0) return "Nothing to OCR";
            var cached = CachedPages;
            // This says "about" because under sampling the cached figure is scaled, not counted.
            var cachedNote = cached > 0 ? $"about {Number(cached)} ready in the OCR cache" : "";
            // Under Ocr every included page is OCRed, so the headline is Pages and not the scaled
            // OcrPages.
            if (Source == TextSource.OcrAll) {
                // "Every page" states the basis; a count is said once.
                var sampleNote = Unchecked == 0 ? "" : Sampled > 0 ? $"sample of {Number(Sampled)} random pages" : "";
                // With nothing unchecked the cached figure is exact, so "about" is dropped.
                if (Unchecked == 0 && cached > 0) cachedNote = $"{Number(cached)} ready in the OCR cache";
                // Empty notes are filtered out so no stray separators appear, for example "1,234
                // pp to OCR (every page; about 50 ready in the OCR cache)".
                var notes = new[] { "every page", cachedNote, sampleNote }.Where(p => p.Length > 0);
                return $"{PageCount(Pages)} to OCR ({string.Join("; ", notes)})";
            }
            // Text and empty projects have already returned, so the NoOcr basis never reaches this
            // switch, and default handles Sample.
            switch (Basis) {
                case OcrForecastBasis.Known: {
                    // Every page has been checked: the count is definite.
                    if (cached > 0) cachedNote = $"{Number(cached)} of them ready in the OCR cache";
                    return $"{PageCount(OcrPages)} to OCR (every page checked{(cachedNote.Length > 0 ? $"; {cachedNote}" : "")})";
                }
                case OcrForecastBasis.Incomplete: {
                    var known = KnownFresh + KnownCached;
                    // Nothing has been classified yet, so no lower bound can be given.
                    return known + KnownNoOcr == 0
                        ? "Pages to OCR not known yet"
                        : $"At least {PageCount(known)} to OCR ({Number(Pages - Unchecked)} of {Number(Pages)} pages checked)";
                }
                default: {
                    // The wording depends on whether the background ledger had settled any pages
                    // before the sample took over the rest.
                    var basis = Unchecked == Pages
                        ? $"sample of {Number(Sampled)} random pages"
                        : $"{Number(Pages - Unchecked)} pages checked; sample of {Number(Sampled)} random pages for the rest";
                    var (low, high) = OcrPagesRange;
                    (low, high) = (RoundDown(low), RoundUp(high));
                    // The range is left out when rounding or a point estimate leaves no spread.
                    var range = high > low ? $"; could be {Number(low)}–{Number(high)}" : "";
                    return $"{PageCount(OcrPages)} to OCR ({basis}{range}{(cachedNote.Length > 0 ? $"; {cachedNote}" : "")})";
                }
            }
        }

        /// <summary>
        /// Within <see cref="Describe"/>, an interval of three digits or more is widened to whole decades.
        /// </summary>
        private static int RoundDown(int value) => value < 100 ? value : value / 10 * 10;

        /// <summary>
        /// For example, 284 becomes 290 while 280 stays 280; values below 100 are not rounded.
        /// </summary>
        private static int RoundUp(int value) => value < 100 ? value : (value + 9) / 10 * 10;

        /// <summary>Split the counts between the three destinations, scaling the unchecked share with
        /// the sample's proportions.</summary>
        private (double NoOcr, double Fresh, double Cached) Split(Counts counts) {
            double noOcr = counts.NoOcr, fresh = counts.Fresh, cached = counts.Cached;
            // With no unchecked pages the split is exact.
            if (counts.Unknown == 0) return (noOcr, fresh, cached);
            // Without OCR the unchecked share needs none.
            if (Source == TextSource.TextLayerOnly) return (noOcr + counts.Unknown, fresh, cached);
            // The sampled counts s, v and u sum to n because failures are kept apart. For example,
            // 1000 unchecked with 150/40/10 out of 200 adds 750 no-OCR, 200 fresh and 50 cached.
            if (Sampled > 0) {
                var (n, s, v, u) = (Sampled, SampleNoOcr, SampleFresh, SampleCached);
                return (
                    noOcr + counts.Unknown * (s / (double)n),
                    fresh + counts.Unknown * (v / (double)n),
                    cached + counts.Unknown * (u / (double)n));
            }
            // OCR always runs, so the unchecked share all counts as fresh OCR.
            return Source == TextSource.OcrAll ? (noOcr, fresh + counts.Unknown, cached) : (noOcr, fresh, cached);
        }

        /// <summary>A deterministic identity for the exact settings a background result was classified
        /// against. The threshold is left out under <see cref="TextSource.OcrAll"/>, where no page is ever
        /// judged by it.</summary>
        public static string SettingsKeyFor(OcrSettings settings) {
            // A null settings object is keyed like default settings, so the two are
            // interchangeable.
            settings ??= new OcrSettings();
            // The invariant culture keeps the key the same on every locale, so stored background
            // states stay valid after a culture change.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{settings.Source}|{settings.Languages}|{settings.Dpi}|{(settings.Source == TextSource.OcrAll ? 0 : settings.MinTextLayerChars)}");
        }

        /// <summary>The Wilson score interval for a proportion, corrected for a finite population: a
        /// sample that covers the whole population has no width.</summary>
        internal static (double Low, double High) Wilson(int successes, int draws, int population) {
            // With no draws the proportion is unconstrained.
            if (draws <= 0) return (0, 1);
            double rate = successes / (double)draws, z2 = Z95 * Z95;
            // The finite-population correction (N - n)/(N - 1) shrinks toward zero as the sample
            // nears the population; a population of one or less gives zero.
            double finite = population > 1 ? Math.Clamp((population - draws) / (double)(population - 1), 0.0, 1.0) : 0;
            // A census, or a sample larger than the population, leaves no uncertainty.
            if (finite <= 0) return (rate, rate);
            // The correction is folded into z squared, so the usual Wilson formulas below work
            // unchanged on the reduced variance.
            var z2w = z2 * finite;
            double span = 1 + z2w / draws, center = (rate + z2w / (2 * draws)) / span;
            var half = Math.Sqrt(z2w) / span * Math.Sqrt(rate * (1 - rate) / draws + z2w / (4.0 * draws * draws));
            // Clamped to [0, 1], because floating-point error can push a bound just outside it.
            return (Math.Max(0, center - half), Math.Min(1, center + half));
        }

    }

    /// <summary>
    /// The default SampleSize here matches OcrForecastSampler.DefaultSampleSize; the two are
    /// separate constants.
    /// </summary>
    public sealed class OcrForecastOptions {
        /// <summary>The number of pages judged at random; the interval's width is set by it.</summary>
        public int SampleSize { get; init; } = 200;

        /// <summary>Makes the sample reproducible.</summary>
        public int? Seed { get; init; }

        /// <summary>
        /// Remembered per-page text-layer counts, keyed by source id and page index. A forecast made
        /// once per edit can thus pull text on each page only once.
        /// </summary>
        public ConcurrentDictionary<(int SourceId, int PageIndex), int>? TextLayerCounts { get; init; }
    }

    /// <summary>
    /// A live estimate of the OCR work the project's pages would need. Every included page is
    /// classified — ready in the background ledger, already carrying enough text, known to need work,
    /// or unchecked — and the unchecked ones are scaled from a random sample. As the sampling
    /// completes, the number refines. The sampler works from a project snapshot, the preparer's
    /// states and a narrow probe, and owns no mutable project access of its own.
    /// </summary>
    public sealed class OcrForecastSampler {
        public const int DefaultSampleSize = 200;
        /// <summary>
        /// Linked to the caller's token, so either Stop or that token cancels the workers; Finish
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource _stop;
        private readonly OcrForecast.Layout _layout;
        /// <summary>
        /// Replaced, never mutated, under _gate, so a reader always sees one consistent snapshot.
        /// </summary>
        private OcrForecast _current;
        /// <summary>
        /// Running tallies of the sample, written only inside _gate.
        /// </summary>
        private int _sampled, _noOcr, _fresh, _cached, _failed;
        private readonly object _gate = new object();

        /// <summary>
        /// Completion starts as an already-finished task holding the empty forecast, so it is never
        /// null before Start assigns the real one.
        /// </summary>
        private OcrForecastSampler(OcrForecast.Layout layout, CancellationTokenSource stop) {
            _stop = stop;
            _layout = layout;
            _current = new OcrForecast(layout, 0, 0, 0, 0, 0, false);
            Completion = Task.FromResult(_current);
        }

        public OcrForecast Current {
            get {
                // The lock pairs with the writes in Record and Finish, so readers on another
                // thread see the latest snapshot.
                lock (_gate) return _current;
            }
        }

        /// <summary>
        /// Raised on whichever thread recorded the result; during sampling that is a thread-pool
        /// worker, so UI handlers need to marshal back to the UI thread.
        /// </summary>
        public event EventHandler? Changed;

        public Task<OcrForecast> Completion { get; private set; }

        public void Stop() {
            // After Finish has disposed the source, Cancel throws ObjectDisposedException, which
            // is ignored so Stop can be called at any time.
            try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Classify the whole document's included pages — with the ledger of pages the background
        /// preparer already finished — then examine a seeded random sample of the rest in the background.
        /// No project access is kept: the sampler works over the snapshot's immutable page list.
        /// </summary>
        public static OcrForecastSampler Start(ProjectSnapshot snapshot, BackgroundOcrStates? background,
            IOcrSampleProbe probe, OcrForecastOptions? options = null,
            CancellationToken cancellationToken = default) {
            ArgumentNullException.ThrowIfNull(snapshot);
            options ??= new OcrForecastOptions();
            var settings = snapshot.Project.Export.Ocr ?? new OcrSettings();
            // A negative sample size is treated as zero, which skips sampling entirely.
            var (layout, picks) = Plan(snapshot, settings, background, Math.Max(0, options.SampleSize), options.Seed);
            var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var sampler = new OcrForecastSampler(layout, stop);
            // With nothing to sample or no probe, the forecast is finished at once and Completion
            // is already complete.
            if (picks.Count == 0 || probe == null) {
                sampler.Completion = Task.FromResult(sampler.Finish());
                return sampler;
            }
            var paths = new Dictionary<int, string>();
            // TryAdd keeps the first path when two sources share an id.
            foreach (var source in snapshot.Project.Sources) paths.TryAdd(source.Id, source.Path);
            var requests = new List<OcrPageRequest>(picks.Count);
            var pages = snapshot.Project.Pages;
            foreach (var ordinal in picks) {
                // Picks are production ordinals and are mapped back to pages here.
                var page = pages[snapshot.Index.PageAtProductionOrdinal(ordinal)];
                // A pick whose source has no path is skipped without being tallied, so fewer
                // requests than picks can run.
                if (paths.TryGetValue(page.SourceId, out var path))
                    requests.Add(new OcrPageRequest(page.SourceId, path, page.SourcePageIndex, page.QuarterTurns));
            }
            // Completion finishes with the final forecast whether the run completes, is stopped or
            // fails.
            sampler.Completion = Task.Run(() => sampler.RunAsync(requests, settings, probe, options.TextLayerCounts));
            return sampler;
        }

        /// <summary>
        /// Classify every included page and draw the sample, as pure data. Deterministic given the seed:
        /// the draw is a one-pass reservoir sample over the production order.
        /// </summary>
        internal static (OcrForecast.Layout Layout, List<int> Picks) Plan(ProjectSnapshot snapshot,
            OcrSettings settings, BackgroundOcrStates? background, int sampleSize, int? seed) {
            var index = snapshot.Index;
            var pages = snapshot.Project.Pages;
            var totalPages = index.IncludedPageCount;
            // Ceiling division: 150 pages need three blocks of 64.
            var blocks = new OcrForecast.Counts[(totalPages + OcrForecast.BlockPages - 1) / OcrForecast.BlockPages];
            var picks = new List<int>();

            // Under Text no page is OCRed, so each block is all no-OCR (64, 64 and 22 for 150
            // pages) and nothing is sampled.
            if (settings.Source == TextSource.TextLayerOnly) {
                for (var block = 0; block < blocks.Length; block++)
                    blocks[block] = new(Math.Min(OcrForecast.BlockPages, totalPages - block * OcrForecast.BlockPages), 0, 0, 0);
                return (new(settings.Source, blocks, totalPages, 0), picks);
            }
            // States recorded under different settings are ignored, so every page is then treated
            // as unchecked.
            var states = background?.SettingsKey == OcrForecast.SettingsKeyFor(settings) ? background.States : null;
            // Without a seed, each forecast draws a different sample.
            var random = seed is { } s ? new Random(s) : new Random();
            // Algorithm R: after i draws the reservoir is a uniform sample of size-`sampleSize`
            // subsets of the i pages seen so far.
            var draws = 0;
            for (var ordinal = 0; ordinal < totalPages; ordinal++) {
                var page = pages[index.PageAtProductionOrdinal(ordinal)];
                // The key includes quarter turns, so a page classified at one rotation is not
                // reused for another.
                var known = states != null && states.TryGetValue(
                    new OcrPageKey(page.SourceId, page.SourcePageIndex, page.QuarterTurns), out var recorded)
                    ? recorded : BackgroundPageState.Unknown;
                // The ref lets each with-expression write straight back into the block array.
                ref var counts = ref blocks[ordinal / OcrForecast.BlockPages];
                switch (known) {
                    case BackgroundPageState.NoOcrNeeded: counts = counts with { NoOcr = counts.NoOcr + 1 }; break;
                    case BackgroundPageState.Ready: counts = counts with { Cached = counts.Cached + 1 }; break;
                    case BackgroundPageState.NeedsOcr:
                    // Failed background pages are counted as fresh OCR still to do.
                    case BackgroundPageState.Failed: counts = counts with { Fresh = counts.Fresh + 1 }; break;
                    default: {
                        counts = counts with { Unknown = counts.Unknown + 1 };
                        // Draws counts only unchecked pages, which are the population the
                        // reservoir covers.
                        draws++;
                        // The first sampleSize unchecked pages fill the reservoir directly.
                        if (picks.Count < sampleSize) picks.Add(ordinal);
                        else if (sampleSize > 0) {
                            // The page replaces a random slot with probability sampleSize/draws;
                            // at the 300th unchecked page with a size of 200, that is 2/3.
                            var slot = random.Next(draws);
                            if (slot < sampleSize) picks[slot] = ordinal;
                        }
                        break;
                    }
                }
            }
            // The sample goes up in reading order.
            picks.Sort();
            // The recorded sample size is the number actually drawn, which is below the request
            // when fewer pages are unchecked.
            return (new(settings.Source, blocks, totalPages, picks.Count), picks);
        }

        private async Task<OcrForecast> RunAsync(List<OcrPageRequest> requests, OcrSettings settings,
            IOcrSampleProbe probe, ConcurrentDictionary<(int SourceId, int PageIndex), int>? counts) {
            var token = _stop.Token;
            // Starts at -1 so the first Interlocked.Increment hands out index 0, and each request
            // is claimed by exactly one worker.
            var next = -1;
            // Set to 1 by the first failure, so only that failure is logged.
            var loggedFailure = 0;
            try {
                // For example, a MaxParallelism of 8 with 3 requests gives 3 workers, and a value
                // of 0 or less gives 1.
                var parallelism = Math.Clamp(probe.MaxParallelism, 1, Math.Max(1, requests.Count));
                var tasks = new Task[parallelism];
                for (var worker = 0; worker < parallelism; worker++)
                    tasks[worker] = Task.Run(async () => {
                        while (!token.IsCancellationRequested) {
                            var index = Interlocked.Increment(ref next);
                            if (index >= requests.Count) return;
                            var request = requests[index];
                            try {
                                var outcome = await CheckAsync(request, settings, probe, counts, token)
                                    .ConfigureAwait(false);
                                Record(outcome);
                            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                                // The preview is superseded or cancelled: its work is worthless.
                                break;
                            } catch (Exception ex) {
                                // A null outcome counts the page as failed instead of sampled.
                                Record(null);
                                // Later failures are still tallied but not logged, which keeps one
                                // bad source from flooding the log.
                                if (Interlocked.Exchange(ref loggedFailure, 1) == 0)
                                    AppLog.Warn($"The OCR forecast couldn't check {Path.GetFileName(request.SourcePath)} page {request.SourcePageIndex + 1}", ex);
                            }
                        }
                    });
                await Task.WhenAll(tasks).ConfigureAwait(false);
            } catch (Exception ex) {
                AppLog.Warn("The OCR forecast's sample stopped", ex);
            }
            // Reached after completion, cancellation or a fault alike, so the last forecast is
            // always marked finished.
            return Finish();
        }

        /// <summary>
        /// Classify one page: unless <see cref="TextSource.OcrAll"/> makes every page need OCR, enough
        /// text-layer characters make OCR unnecessary; otherwise the OCR cache decides between Fresh
        /// and Cached. A probe failure propagates.
        /// </summary>
        private static async Task<BackgroundPageState> CheckAsync(OcrPageRequest request, OcrSettings settings,
            IOcrSampleProbe probe, ConcurrentDictionary<(int SourceId, int PageIndex), int>? remembered,
            CancellationToken token) {
            // Under Ocr the text layer is never consulted.
            if (settings.Source != TextSource.OcrAll) {
                // The remembered count is keyed without rotation, so all rotations of a page share
                // one text-layer count.
                var key = (request.SourceId, request.SourcePageIndex);
                if (remembered == null || !remembered.TryGetValue(key, out var chars)) {
                    chars = await probe.CountTextLayerCharsAsync(request.SourceId, request.SourcePath, request.SourcePageIndex, token)
                        .ConfigureAwait(false);
                    // Stored so that later forecasts for the same document skip the probe for this
                    // page.
                    if (remembered != null) remembered[key] = chars;
                }
                if (!settings.NeedsOcr(chars)) return BackgroundPageState.NoOcrNeeded;
            }
            // Checked here because the cache lookup below is synchronous and takes no token.
            token.ThrowIfCancellationRequested();
            return probe.IsOcrCached(request, settings) ? BackgroundPageState.Ready : BackgroundPageState.NeedsOcr;
        }

        private void Record(BackgroundPageState? outcome) {
            lock (_gate) {
                if (outcome is { } result) {
                    _sampled++;
                    switch (result) {
                        case BackgroundPageState.NoOcrNeeded: _noOcr++; break;
                        case BackgroundPageState.Ready: _cached++; break;
                        // NeedsOcr, and any other state, counts as fresh.
                        default: _fresh++; break;
                    }
                } else _failed++;
                // A new immutable forecast is built so that Current never exposes a half-updated
                // tally.
                _current = new OcrForecast(_layout, _sampled, _noOcr, _fresh, _cached, _failed, false);
            }
            // Raised outside the lock, so a slow handler does not hold up other workers' Record
            // calls.
            RaiseChanged();
        }

        private OcrForecast Finish() {
            OcrForecast finalResult;
            lock (_gate) {
                // Marks the forecast finished even when a stop cut sampling short.
                finalResult = _current = new OcrForecast(_layout, _sampled, _noOcr, _fresh, _cached, _failed, true);
            }
            // Disposed here, which is why Stop tolerates ObjectDisposedException afterwards.
            _stop.Dispose();
            RaiseChanged();
            return finalResult;
        }

        private void RaiseChanged() {
            // Handler exceptions are logged and swallowed; otherwise one thrown inside a worker's
            // Record call would also be tallied as a page failure.
            try { Changed?.Invoke(this, EventArgs.Empty); } catch (Exception ex) {
                AppLog.Warn("Handling an OCR forecast change failed", ex);
            }
        }
    }
}
