/*
 * Turns raw timings, counts and worker job details into short operator text. Duration sorts an
 * estimate into one of four bands by total seconds and rounds within that band. Range formats both
 * ends through Duration, then asks UnitClass, which uses Duration's thresholds, whether the two
 * ends can share one unit. Elapsed shows exact truncated seconds instead of rounded estimates, and
 * Pages and Bytes format counts and hashing progress. Doing and OutputName spell out a running
 * worker job, removing the writer's staging suffix from the output file name.
 */
using System;
using System.Globalization;
using System.IO;
using SelsaRel.Core.Export;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;
/// <summary>
/// Operator-facing text for estimated durations, ranges, elapsed
/// times, page counts and running worker jobs.
/// </summary>
public static class EtaText
{
    // The staging suffix the export writer appends to its output file.
    private const string ExportTempSuffix = ".tmp";
    /// <summary>
    /// An estimated duration as text, formatted in the invariant
    /// culture. Bands: under 5 s → "a few seconds", under 57.5 s
    /// rounded up to a multiple of 5 seconds ("15 s"), under 59.5 min
    /// "N min" rounded to the minute (never "0 min"), then
    /// "N h MM min" rounded to 5 minutes.
    /// </summary>
    public static string Duration(TimeSpan span)
    {
        // Negative spans are clamped to zero, so they read as "a few seconds".
        double totalSeconds = Math.Max(0.0, span.TotalSeconds);

        if (totalSeconds < 5.0) {
            return "a few seconds";
        }

        // From 57.5 s on the minute band takes over.
        if (totalSeconds < 57.5) {
            // Rounds up to the next multiple of 5: 12.3 s gives ceiling(2.46) = 3, so "15 s", and
            // an exact 20 s stays "20 s". Just under 57.5 s gives ceiling(11.49) × 5, so "60 s" is
            // the largest value this band can show.
            string seconds = Math.Max(
                5, (long)(Math.Ceiling(totalSeconds / 5.0) * 5.0))
                    .ToString("D", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture,
                "{0} s", seconds);
        }

        // 3570 s is 59.5 min, so rounding to the nearest minute tops out at "59 min" and never
        // shows "60 min". At the bottom, 57.5 s rounds up to "1 min". Halves round away from zero,
        // so 90 s reads "2 min".
        if (totalSeconds < 3570.0) {
            string minutes = Math.Max(
                1L, (long)Math.Round(totalSeconds / 60.0,
                    MidpointRounding.AwayFromZero)).ToString(
                        "D", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture,
                "{0} min", minutes);
        }

        // From 59.5 min on: "2 h 05 min", not "125 min".
        long roundedMinutes = (long)(
            Math.Round(totalSeconds / 300.0,
                MidpointRounding.AwayFromZero) * 5.0);
        // Counts whole 5-minute steps, then splits them into hours and minutes. For example, 7290
        // s / 300 = 24.3, which rounds to 24 steps, or 120 min, and reads "2 h 00 min". At the
        // threshold, 3570 s gives 11.9, which rounds to 12 steps and reads "1 h 00 min".
        return string.Format(CultureInfo.InvariantCulture,
            "{0} h {1:00} min", roundedMinutes / 60, roundedMinutes % 60);
    }
    /// <summary>
    /// A range between two durations. Swapped ends are reordered,
    /// equal texts collapse to one, and ends in the same seconds or
    /// minute band share one unit ("1–2 min").
    /// </summary>
    public static string Range(TimeSpan low, TimeSpan high)
    {
        // After the swap, Duration and UnitClass below always see the shorter span as low.
        if (high < low) {
            (low, high) = (high, low);
        }

        string lowText = Duration(low);
        string highText = Duration(high);
        // Ends that differ but format alike collapse to one value: 61 s and 89 s both read "1
        // min".
        if (lowText == highText) {
            return lowText;
        }

        // Both ends in the seconds or the minute band: one unit for the span.
        int lowUnit = UnitClass(low);
        int highUnit = UnitClass(high);
        // Only the seconds and minute bands can share a unit. The hour band's "N h MM min" form
        // always keeps the spaced " – " separator.
        if (lowUnit == highUnit && lowUnit < 2) {
            string word = lowUnit == 0 ? " s" : " min";
            // The suffix check leaves out "a few seconds", which is in class 0 but has no " s"
            // unit. So 3 s to 20 s reads "a few seconds – 20 s".
            if (lowText.EndsWith(word, StringComparison.Ordinal)) {
                // Drops the low end's unit and uses an unspaced dash: "1 min" and "2 min" become
                // "1–2 min".
                return lowText[..lowText.LastIndexOf(' ')]
                    + "–" + highText;
            }
        }

        return lowText + " – " + highText;
    }
    /// <summary>
    /// The granularity of the band a duration falls in: 5 s in the
    /// seconds band, 1 min in the minute band, 5 min beyond.
    /// </summary>
    public static TimeSpan Unit(TimeSpan span)
    {
        // Returns the rounding step Duration applies in each band.
        return UnitClass(span) switch
        {
            0 => TimeSpan.FromSeconds(5),
            1 => TimeSpan.FromMinutes(1),
            _ => TimeSpan.FromMinutes(5),
        };
    }
    /// <summary>
    /// Elapsed time as text in the invariant culture: "42 s" under a
    /// minute, "N min SS s" under an hour, then "N h MM min".
    /// </summary>
    public static string Elapsed(TimeSpan span)
    {
        // Truncates rather than rounds, so 59.9 s still reads "59 s" and negative spans read "0
        // s".
        long seconds = Math.Max(0L, (long)span.TotalSeconds);
        if (seconds < 60)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} s", seconds);
        }
        if (seconds < 3600)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} min {1:00} s", seconds / 60, seconds % 60);
        }

        // Minutes come from whole minutes modulo 60: 3725 s is 62 minutes, which gives "1 h 02
        // min".
        return string.Format(CultureInfo.InvariantCulture,
            "{0} h {1:00} min", seconds / 3600, seconds / 60 % 60);
    }
    /// <summary> "N p"/"N pp", thousands-separated in the
    /// given (or current) culture; "1 p" singular.
    /// </summary>
    public static string Pages(
        int count, IFormatProvider? provider = null)
    {
        // Zero and negative counts take the plural, and 1234 in en-US reads "1,234 pp".
        return count.ToString("N0",
            provider ?? CultureInfo.CurrentCulture)
            + (count == 1 ? " p" : " pp");
    }
    /// <summary>
    /// A running job as words, e.g. "recognising Scan.pdf p. 12" or
    /// "writing Copy.pdf (40 pp)"; the page count of a write is
    /// added only when <paramref name="withPages"/> is set.
    /// </summary>
    public static string Doing(
        WorkerJobInfo job, bool withPages = false)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Page numbers follow the current culture, unlike the invariant culture used for
        // durations.
        CultureInfo culture = CultureInfo.CurrentCulture;
        string name = job.SourcePath is { } p
            ? Path.GetFileName(p) : "a source";
        // SourcePageIndex is 0-based, so index 11 reads " p. 12".
        string page = job.SourcePageIndex is { } index
            ? " p. " + (index + 1).ToString("N0", culture) : "";
        // Ocr, ExtractText and CountTextLayerChars append the page, ReadMetadata never does, and any unlisted
        // kind reads "starting" whatever the job fields hold.
        return job.Kind switch
        {
            WorkerJobKind.WriteDocument => "writing " + OutputName(job)
                + (withPages && job.PageCount is { } pages
                    ? " (" + Pages(pages, culture) + ")" : ""),
            WorkerJobKind.Ocr => "recognising " + name + page,
            WorkerJobKind.ExtractText =>
                "reading the text layer of " + name + page,
            WorkerJobKind.CountTextLayerChars =>
                "checking the text layer of " + name + page,
            WorkerJobKind.ReadMetadata => "reading the metadata of " + name,
            _ => "starting",
        };
    }
    public static string ReEstimating(EtaRestartReason reason)
    {
        // Any reason other than the enum's default value reads as a pause; only the default reads
        // as a switch.
        return reason != default
            ? "Re-estimating after the pause…"
            : "Re-estimating after the switch…";
    }
    // "; X.X of Y.Y MB" (or GB) for a hashing pass; empty under 1 MB.
    internal static string Bytes(
        ExportSourceHashing hashing, IFormatProvider provider)
    {
        // Totals under 1 MiB (1048576 bytes) add nothing, so small sources show no byte progress.
        if (hashing.BytesTotal < 1048576L) {
            return "";
        }

        // Both figures use the unit chosen from the total, so they compare directly: 536870912 of
        // 1610612736 bytes reads "; 0.5 of 1.5 GB".
        double unit = hashing.BytesTotal < 1073741824L
            ? 1048576.0 : 1073741824.0;
        string suffix = unit == 1048576.0
            ? "MB" : "GB";
        return $"; {(hashing.BytesDone / unit).ToString("0.0", provider)}"
            + $" of {(hashing.BytesTotal / unit).ToString("0.0", provider)} {suffix}";
    }
    /// <summary>
    /// The file a write is producing: the file name of the job's
    /// OutputPath with the exporter's staging suffix removed, so it
    /// reads "Copy.pdf" rather than "Copy.pdf.tmp". A name without
    /// the suffix passes through unchanged; no output path reads
    /// "a PDF".
    /// </summary>
    public static string OutputName(WorkerJobInfo job)
    {
        string? output = job.OutputPath;
        if (output is null) {
            return "a PDF";
        }

        string name = Path.GetFileName(output);
        // The match ignores case, so "Copy.pdf.TMP" also reads "Copy.pdf", and only one trailing
        // suffix is removed.
        return name.EndsWith(
            ExportTempSuffix, StringComparison.OrdinalIgnoreCase)
                ? name[..^ExportTempSuffix.Length]
                : name;
    }
    // 0 = seconds band, 1 = minute band, 2 = five-minute band; the
    // same thresholds Duration uses.
    private static int UnitClass(TimeSpan span)
    {
        // These thresholds must stay in step with Duration's 57.5 s and 3570 s. Otherwise Range
        // could give ends from different bands a shared unit.
        if (span.TotalSeconds < 57.5)
        {
            return 0;
        }

        return span.TotalSeconds < 3570.0 ? 1 : 2;
    }
}
