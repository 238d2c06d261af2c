/*
 * The app's shared wording for numbers: a count with its noun in the singular or plural, a file
 * size in binary units, an elapsed time and a page rate. Counts and sizes use the current
 * culture's digits and separators.
 */
using System.Globalization;

namespace SelsaRel.App.Services;

/// <summary>Counts, sizes, times and rates as people read them.</summary>
public static class DisplayFormat
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    /// <summary>"1 page", "1,234 pages".</summary>
    public static string Count(long count, string singular, string plural) =>
        count.ToString("N0", CultureInfo.CurrentCulture) + " " + (count == 1 ? singular : plural);

    /// <summary>"512 bytes", "1.5 KB", "12.3 MB", "120 GB": one decimal under 100 units, none above.</summary>
    public static string Size(long bytes)
    {
        if (Math.Abs(bytes) < 1024) return Count(bytes, "byte", "bytes");
        double value = bytes;
        int unit = -1;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(Math.Abs(value) < 100 ? "0.#" : "N0", CultureInfo.CurrentCulture) + " " + Units[unit];
    }

    /// <summary>"42 s", "3 min 05 s", "1 h 02 min" (<see cref="EtaText.Elapsed"/>).</summary>
    public static string Elapsed(TimeSpan elapsed) => EtaText.Elapsed(elapsed);

    /// <summary>Items per second, without the unit, which the caller adds: "0.4", "12".</summary>
    public static string Rate(double itemsPerSecond) =>
        (double.IsFinite(itemsPerSecond) ? Math.Max(0, itemsPerSecond) : 0).ToString(itemsPerSecond < 10 ? "0.#" : "N0", CultureInfo.CurrentCulture);
}
