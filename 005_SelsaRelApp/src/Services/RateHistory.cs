/*
 * Records time-stamped snapshots of cumulative work counters and turns them into rates. Callers
 * Reset with a first snapshot and then Add later ones. Samples stay in time order, so every query
 * treats the newest sample as "now" and interpolates linearly between neighbours to get the
 * counters at any earlier instant. ItemsPerSecond gives unweighted throughput over an adaptive
 * span, and WeightedRate and RecentWork cover the last 60 seconds. Spread slices that window into
 * 5-second buckets and reports their 20th, 50th and 80th percentile rates.
 */
using System;
using System.Collections.Generic;

namespace SelsaRel.App.Services;

/// <summary>
/// The user's actual work, in units of the workflow's production counters (see
/// AppSettings.Efficiency): pages tagged, files moved, and OCR'd pages.
/// Page-body edits are deliberately absent — they are solved transformations,
/// never measured.
/// </summary>
public readonly record struct WorkVector(double A, double B, double C)
{
    /// <summary>
    /// The unweighted total of all three counters.
    /// </summary>
    public double Items => A + B + C;

    /// <summary>
    /// A dot product: work (4, 1, 0) with weights (1, 3, 10) gives 4 + 3 = 7.
    /// </summary>
    public double Weighted(WorkVector weights) => A * weights.A + B * weights.B + C * weights.C;

    /// <summary>
    /// Subtracting an earlier cumulative snapshot from a later one gives the work done between
    /// them.
    /// </summary>
    public static WorkVector operator -(WorkVector x, WorkVector y) => new(x.A - y.A, x.B - y.B, x.C - y.C);
    public static WorkVector operator +(WorkVector x, WorkVector y) => new(x.A + y.A, x.B + y.B, x.C + y.C);
    public static WorkVector operator *(WorkVector x, double factor) => new(x.A * factor, x.B * factor, x.C * factor);
}

/// <summary>The distribution of bucket rates — defended, never blended into a mean (§8.4).</summary>
public readonly record struct RateSpread(int Buckets, double Low, double Median, double High)
{
    /// <summary>The p20–p80 width relative to the median.</summary>
    public double Relative => Median > 0 ? (High - Low) / Median : 0;
}

/// <summary>
/// A bounded window of productive work, sampled as counter cursors.
///
/// Callers feed it through <see cref="Reset"/> and <see cref="Add"/>.
/// A period with no work simply adds no samples, so idle interpolates to zero
/// rate for free instead of being detected (§8.4).
/// </summary>
public sealed class RateHistory
{
    /// <summary>The width of one rate bucket (§8.4).</summary>
    public static readonly TimeSpan BucketLength = TimeSpan.FromSeconds(5);

    /// <summary>The span the recent-window estimates cover (§8.4).</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Kept in ascending time order, because Add drops any reading older than the newest sample.
    /// </summary>
    private readonly List<(TimeSpan At, WorkVector Work)> _samples = new();

    public TimeSpan Span =>
        _samples.Count >= 2 ? _samples[^1].At - _samples[0].At : TimeSpan.Zero;

    /// <summary>
    /// Leaves exactly one sample, so every query returns null or zero until a second sample
    /// arrives.
    /// </summary>
    public void Reset(TimeSpan at, WorkVector work)
    {
        _samples.Clear();
        _samples.Add((at, work));
    }

    public void Add(TimeSpan at, WorkVector work)
    {
        // Counters only move forward; an out-of-order reading is a stale copy.
        if (_samples.Count > 0 && at < _samples[^1].At)
        {
            return;
        }

        if (_samples.Count > 1 && at == _samples[^1].At)
        {
            // Several operations can finish inside one stopwatch tick (a batch).
            // They are one boundary, and a zero-width segment would read as an
            // infinite rate — so the boundary carries the later counters instead.
            _samples[^1] = (at, work);
            return;
        }

        _samples.Add((at, work));

        // Compact once there is more than one expendable sample lying outside
        // the window plus its bucket of slack — that headroom is what lets
        // Spread still draw a full bucketed window five seconds later.
        var stale = at - Window - BucketLength;
        // Counts leading samples that can go while keeping the newest one at or before the stale
        // point as an interpolation anchor. With samples at 10, 20, 30 and 40 s and a stale point
        // of 35 s, the count reaches 2: the samples at 10 and 20 s are removable and the one at 30
        // s stays.
        var removable = 0;
        while (removable + 1 < _samples.Count && _samples[removable + 1].At <= stale)
        {
            removable++;
        }

        // Removal waits until more than 32 samples are expendable, or until the list exceeds 512,
        // so the cost of shifting the list is paid rarely.
        if (removable > 32 || (removable > 0 && _samples.Count > 512))
        {
            _samples.RemoveRange(0, removable);
        }
    }

    /// <summary>
    /// Items per second over the widest span that can be honestly claimed:
    /// the full <paramref name="maxSpan"/> when that much history exists, else
    /// everything available — but only once <paramref name="minSpan"/> of it
    /// exists at all and <paramref name="minItems"/> have been done (§8.4).
    /// </summary>
    public double? ItemsPerSecond(TimeSpan minSpan, double minItems, TimeSpan maxSpan)
    {
        // The 1e-9 floor keeps a zero-length span from dividing by zero.
        double RateBetween(WorkVector from, WorkVector to, TimeSpan fromAt, TimeSpan toAt) =>
            (to.Items - from.Items) / Math.Max(1e-9, (toAt - fromAt).TotalSeconds);

        if (_samples.Count < 2)
        {
            return null;
        }

        var (now, latest) = _samples[^1];
        if (now - _samples[0].At < minSpan)
        {
            return null;
        }

        var target = now - maxSpan;
        // Walks from newest to oldest and returns at the first sample that either reaches back to
        // maxSpan or is at least minSpan old with minItems done since. With minSpan 10 s, minItems
        // 5, a latest sample of 30 items at 100 s and a sample of 22 items at 88 s, the result is
        // 8 / 12 ≈ 0.67 per second.
        for (var i = _samples.Count - 2; i >= 0; i--)
        {
            var (at, work) = _samples[i];
            if (at <= target)
            {
                // The counters are interpolated at the target, so this rate spans exactly maxSpan.
                return RateBetween(Interpolate(target), latest, target, now);
            }

            if (now - at >= minSpan && latest.Items - work.Items >= minItems)
            {
                return (latest.Items - work.Items) / (now - at).TotalSeconds;
            }
        }

        // Falls back to the whole history, even when fewer than minItems were done.
        return (latest.Items - _samples[0].Work.Items) / (now - _samples[0].At).TotalSeconds;
    }

    /// <summary>The set's own per-unit weights applied across the recent window (§8.4).</summary>
    public double? WeightedRate(WorkVector weights)
    {
        if (_samples.Count < 2)
        {
            return null;
        }

        var (now, latest) = _samples[^1];
        var target = now - Window;
        // The window is clamped to the oldest sample, so with 20 s of history the rate covers 20
        // s; spans under one second return null.
        if (target < _samples[0].At)
        {
            target = _samples[0].At;
        }

        var span = (now - target).TotalSeconds;
        return span < 1 ? null : (latest - Interpolate(target)).Weighted(weights) / span;
    }

    /// <summary>The counter growth across the recent window, for weight learning (§8.4).</summary>
    public WorkVector RecentWork()
    {
        if (_samples.Count < 2)
        {
            return default;
        }

        var (now, latest) = _samples[^1];
        var target = now - Window;
        if (target < _samples[0].At)
        {
            target = _samples[0].At;
        }

        // Returns all zeros when there are fewer than two samples.
        return latest - Interpolate(target);
    }

    /// <summary>
    /// The spread of bucket rates, walking backward from the latest sample.
    /// Null until at least <paramref name="minBuckets"/> whole 5 s buckets exist (§8.4).
    /// </summary>
    public RateSpread? Spread(WorkVector weights, int minBuckets = 4)
    {
        if (_samples.Count < 2)
        {
            return null;
        }

        var (now, _) = _samples[^1];
        var first = _samples[0].At;
        // At most 12 buckets (60 s / 5 s), and only whole ones: 37 s of history gives floor(7.4) =
        // 7.
        var buckets = (int)Math.Min(Window / BucketLength, Math.Floor((now - first) / BucketLength));
        // The Max keeps at least one bucket required even when minBuckets is zero or negative.
        if (buckets < Math.Max(1, minBuckets))
        {
            return null;
        }

        var rates = new double[buckets];
        var (_, edge) = _samples[^1];
        // Each bucket is the weighted growth over a 5 s slice ending at the current edge, which
        // then steps back. Interpolation means slice boundaries need not fall on samples, and a
        // stretch with no samples reads as zero rate.
        for (var i = 0; i < buckets; i++)
        {
            var at = now - BucketLength * (i + 1);
            var work = Interpolate(at);
            rates[i] = (edge - work).Weighted(weights) / BucketLength.TotalSeconds;
            edge = work;
        }

        // Percentile expects ascending order.
        Array.Sort(rates);
        return new RateSpread(buckets, Percentile(rates, 0.2), Percentile(rates, 0.5), Percentile(rates, 0.8));
    }

    private WorkVector Interpolate(TimeSpan at)
    {
        // Times at or before the first sample return its counters unchanged.
        if (at <= _samples[0].At)
        {
            return _samples[0].Work;
        }

        // Scans from newest to oldest for the first pair whose earlier sample is at or before the
        // time. With (10 s, A = 2) and (20 s, A = 6), 15 s gives t = 0.5 and A = 4. Times after
        // the newest sample clamp to it through t.
        for (var i = _samples.Count - 1; i > 0; i--)
        {
            var (prevAt, prevWork) = _samples[i - 1];
            if (prevAt > at)
            {
                continue;
            }

            var (nextAt, nextWork) = _samples[i];
            // Two samples with the same timestamp yield the later counters instead of dividing by
            // a zero width.
            if (nextAt <= prevAt)
            {
                return nextWork;
            }

            var t = Math.Clamp((at - prevAt) / (nextAt - prevAt), 0, 1);
            return prevWork + (nextWork - prevWork) * t;
        }

        return _samples[^1].Work;
    }

    internal static double Percentile(double[] sorted, double p)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }

        // Interpolates linearly between the nearest ranks: with 7 rates and p = 0.2, the position
        // is 1.2, giving rates[1] + 0.2 × (rates[2] − rates[1]).
        var position = p * (sorted.Length - 1);
        var lower = (int)Math.Floor(position);
        var upper = Math.Min(lower + 1, sorted.Length - 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }
}
