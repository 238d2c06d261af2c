/*
 * Tracks an export's pace as a timeline of switches between background and full speed, each
 * stamped with elapsed time from a clock that can be injected. Switch appends a new entry, or
 * cancels the previous one when it came within the merge window. TimeIn sums the interval lengths
 * for one mode, ending the last interval at the current clock reading. DescribeForLog and
 * DescribeTimeline turn those totals and the timeline into invariant-culture text through
 * FormatDuration. Every timeline access holds the same lock, while the clock is read before that
 * lock is taken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SelsaRel.Core.Export;

/// <summary>
/// Records the pace of an export over time: background (reduced pace) or front (full speed). Every accepted switch is
/// appended to a timeline. A switch that follows the previous switch within <see cref="MergeWindow"/> removes that previous
/// switch instead, so a quick back-and-forth gesture collapses.
/// </summary>
public sealed class ExportPace
{
    private readonly Func<TimeSpan> _clock;
    private readonly Lock _gate = new();
    // Non-empty and ascending in time; entry 0 is the start (at 0). Guarded by _gate.
    private readonly List<ExportPaceSwitch> _timeline;

    public ExportPace(ExportPaceMode initial) : this(initial, clock: null) { }

    /// <summary>The clock supplies the elapsed export time. Without one a stopwatch started here is used; tests replace it
    /// with a deterministic one.</summary>
    internal ExportPace(ExportPaceMode initial, Func<TimeSpan>? clock)
    {
        if (!Enum.IsDefined(initial)) throw new ArgumentOutOfRangeException(nameof(initial), initial, "Unknown export pace.");
        if (clock is null)
        {
            // The stopwatch starts at construction, so clock time zero lines up with the initial
            // entry stamped at zero.
            var watch = Stopwatch.StartNew();
            clock = () => watch.Elapsed;
        }
        _clock = clock;
        _timeline = [new ExportPaceSwitch(TimeSpan.Zero, initial)];
    }

    /// <summary>The mode that is consulted now — the last element of the timeline.</summary>
    public ExportPaceMode Current { get { lock (_gate) return _timeline[^1].Mode; } }

    /// <summary>Elapsed export time as read from the clock.</summary>
    public TimeSpan Elapsed => _clock();

    /// <summary>Snapshot of the whole pace history, oldest first.</summary>
    public IReadOnlyList<ExportPaceSwitch> Timeline { get { lock (_gate) return _timeline.ToArray(); } }

    /// <summary>Switch the pace. Returns false when the requested mode is already the current one, otherwise true.</summary>
    public bool Switch(ExportPaceMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown export pace.");
        var at = _clock();
        lock (_gate)
        {
            if (_timeline[^1].Mode == mode) return false;
            // A switch that follows the previous one within MergeWindow drops that previous entry; if the mode before it is
            // already the requested one, the gesture has collapsed and nothing is added.
            if (_timeline.Count > 1 && at - _timeline[^1].At < MergeWindow)
            {
                _timeline.RemoveAt(_timeline.Count - 1);
                if (_timeline[^1].Mode == mode) return true;
            }
            _timeline.Add(new ExportPaceSwitch(at, mode));
            return true;
        }
    }

    /// <summary>Time spent in the given mode = (next switch or now) − the switch, summed over all intervals of that mode.</summary>
    public TimeSpan TimeIn(ExportPaceMode mode)
    {
        var now = _clock();
        lock (_gate)
        {
            var sum = TimeSpan.Zero;
            for (var i = 0; i < _timeline.Count; i++)
            {
                if (_timeline[i].Mode != mode) continue;
                // The last interval is open and ends at the clock reading taken above. The
                // positive-length check adds nothing for empty or inverted intervals.
                var end = i + 1 < _timeline.Count ? _timeline[i + 1].At : now;
                if (end > _timeline[i].At) sum += end - _timeline[i].At;
            }
            return sum;
        }
    }

    /// <summary>One report sentence about the background share in percent: "in the background 42 s of 7 min 31 s (9 %)". Without any background time the words "full speed".</summary>
    public string DescribeForLog(TimeSpan total)
    {
        if (total < TimeSpan.Zero) total = TimeSpan.Zero;
        var bg = TimeIn(ExportPaceMode.Background);
        // Clamping background time to the total keeps the percentage at or below 100.
        if (bg > total) bg = total;
        if (bg <= TimeSpan.Zero) return "full speed";
        // Example: 42 s of 451 s gives 100 × 42 / 451 ≈ 9.31, which rounds to 9, producing "in the
        // background 42 s of 7 min 31 s (9 %)".
        var percent = total > TimeSpan.Zero ? (int)Math.Round(100.0 * bg / total) : 100;
        return string.Create(CultureInfo.InvariantCulture,
            $"in the background {FormatDuration(bg)} of {FormatDuration(total)} ({percent} %)");
    }

    /// <summary>Rendering of the whole timeline: "full speed from 0 s; in the background from 1 min 02 s".</summary>
    public string DescribeTimeline()
    {
        var sb = new StringBuilder();
        // Iterates the Timeline snapshot, so the lock is not held while the text is built.
        foreach (var step in Timeline)
        {
            if (sb.Length > 0) sb.Append("; ");
            sb.Append(step.Mode == ExportPaceMode.Background ? "in the background" : "full speed").Append(" from ").Append(FormatDuration(step.At));
        }
        return sb.ToString();
    }

    /// <returns>The span in whole seconds as "s", "min s" or "h min"; negative spans count as 0.</returns>
    internal static string FormatDuration(TimeSpan span)
    {
        // Fractions of a second are truncated. Example: 62.9 s becomes 62, rendered as "1 min 02
        // s". At an hour or more the seconds are dropped: 3725 s gives "1 h 02 min".
        var total = Math.Max(0L, (long)span.TotalSeconds);
        if (total >= 3600) return string.Create(CultureInfo.InvariantCulture, $"{total / 3600} h {total / 60 % 60:00} min");
        if (total >= 60) return string.Create(CultureInfo.InvariantCulture, $"{total / 60} min {total % 60:00} s");
        return string.Create(CultureInfo.InvariantCulture, $"{total} s");
    }

    /// <summary>Width of the gesture-merge window: a switch within it after the previous switch removes that previous switch.</summary>
    public static readonly TimeSpan MergeWindow = TimeSpan.FromSeconds(2);
}
