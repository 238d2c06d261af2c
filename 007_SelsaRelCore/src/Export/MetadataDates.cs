/*
 * Validates user-written .NET date format strings and renders PDF dates and filesystem timestamps
 * through them, always with the invariant culture. FormatPdfDate relies on TryParsePdfDate, which
 * tries the strict PDF layout (TryParsePdfForm, then TryParseOffset for the zone) before a looser
 * invariant-culture parse. The class has no mutable state. The formatting methods do not check the
 * format themselves, so IsValidFormat is what keeps an invalid one from throwing FormatException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace SelsaRel.Core.Export;

/// <summary>
/// Rendering and parsing of the settings page's "Date format" (ADR 0012): the user
/// writes a .NET date/time format string, and the values land in the combined
/// document's Properties panel through it. The format is persisted in settings,
/// so the same say-once remap follows the user across combine runs.
/// </summary>
internal static class MetadataDates
{
    /// <summary>
    /// A fixed instant with a non-zero offset, so offset specifiers such as zzz have something to
    /// render; it is used only to try formats.
    /// </summary>
    private static readonly DateTimeOffset Sample =
        new(2019, 3, 14, 10, 30, 45, TimeSpan.FromHours(-5));

    /// <summary>
    /// <see langword="true"/> when <paramref name="format"/> is a valid .NET
    /// date/time format string. Blank formats are invalid.
    /// </summary>
    /// <param name="format">Proposed .NET date/time format string.</param>
    /// <returns>
    /// <see langword="true"/> when <paramref name="format"/> is accepted by
    /// <see cref="DateTimeOffset.ToString(string?, IFormatProvider?)"/>.
    /// </returns>
    public static bool IsValidFormat(string? format)
    {
        // Null, empty and whitespace-only formats are rejected before any formatting is tried.
        if (string.IsNullOrWhiteSpace(format))
        {
            return false;
        }

        try
        {
            // The rendered text is discarded: only whether ToString throws FormatException decides
            // validity, and no other exception type is caught.
            _ = Sample.ToString(format, CultureInfo.InvariantCulture);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Renders a parsed PDF date (<c>D:YYYYMMDDHHmmSSOHH'mm'</c>); text that does
    /// not parse passes through trimmed.
    /// </summary>
    /// <param name="text">PDF date text such as <c>D:YYYYMMDDHHmmSSOHH'mm'</c>.</param>
    /// <param name="format">.NET date/time format string.</param>
    /// <returns>
    /// Formatted text when <paramref name="text"/> can be parsed as a PDF date;
    /// otherwise the trimmed original text.
    /// </returns>
    public static string FormatPdfDate(string text, string format)
    {
        // Blank input yields an empty string instead of passing whitespace through.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Text that does not parse comes back trimmed, so a value such as 'n/a' survives; parsed
        // text is rendered with the caller's format, which throws FormatException if that format
        // is invalid.
        return !TryParsePdfDate(text, out DateTimeOffset value)
            ? text.Trim()
            : value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Renders a file timestamp (always UTC, per <see cref="SourceMetadata"/>)
    /// in local time.
    /// </summary>
    /// <param name="utc">UTC timestamp to render in local time; <see langword="null"/> yields "".</param>
    /// <param name="format">.NET date/time format string.</param>
    /// <returns>
    /// Local-time text for <paramref name="utc"/>; an empty string when
    /// <paramref name="utc"/> is <see langword="null"/>.
    /// </returns>
    public static string FormatFileDate(DateTime? utc, string format)
    {
        if (utc is not { } value)
        {
            return "";
        }

        // SpecifyKind stamps the value as UTC whatever Kind it arrived with, so ToLocalTime
        // converts from UTC into the machine's zone; 12:00 UTC renders as 07:00 on a host at
        // UTC-05:00.
        var local = new DateTimeOffset(
            DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToLocalTime();
        return local.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses PDF dates: the native <c>D:YYYYMMDDHHmmSSOHH'mm'</c> form (partial
    /// forms allowed, missing fields defaulting to the earliest instant of their
    /// unit per the spec) first -- ambiguous month/day pairs like "05/04/2020"
    /// must take the official reading, not the host's culture - then a plain
    /// eight-or-more-character date for hand-written date values.
    /// </summary>
    /// <param name="text">PDF or plain date text to parse.</param>
    /// <param name="value">
    /// The parsed date-time value when the method returns <see langword="true"/>;
    /// otherwise the default value.
    /// </param>
    /// <returns>
    /// <see langword="true"/> when <paramref name="text"/> can be interpreted as a
    /// PDF date or, after the PDF form, as a plain invariant date string with at
    /// least eight non-whitespace characters.
    /// </returns>
    public static bool TryParsePdfDate(string? text, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Trailing NUL characters are stripped because TryParseOffset would reject a leftover '\0'
        // as an invalid sign.
        ReadOnlySpan<char> s = text.AsSpan().Trim().TrimEnd('\0');

        // The PDF form is tried first. The culture parse runs only for text without the D: prefix
        // and with at least eight characters, and AssumeUniversal reads a zone-less value as UTC.
        // For example, '05/04/2020' has only two leading digits and fails the PDF form, and the
        // invariant culture's month-first reading then gives May 4.
        return TryParsePdfForm(s, out value)
            || (!s.StartsWith("D:", StringComparison.OrdinalIgnoreCase)
                && s.Length >= 8
                && DateTimeOffset.TryParse(
                    s,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowLeadingWhite
                        | DateTimeStyles.AllowTrailingWhite
                        | DateTimeStyles.AllowInnerWhite
                        | DateTimeStyles.AssumeUniversal,
                    out value));
    }

    private static bool TryParsePdfForm(ReadOnlySpan<char> s, out DateTimeOffset value)
    {
        value = default;
        // The prefix is optional, so a bare digit string such as '20200504' also parses as a PDF
        // date.
        if (s.StartsWith("D:", StringComparison.OrdinalIgnoreCase))
        {
            s = s.Slice(2);
        }

        var digits = 0;
        while (digits < s.Length && char.IsAsciiDigit(s[digits]))
        {
            digits++;
        }

        // Year alone is allowed; each further field needs the ones before it
        // (PDF 32000-1, 7.9.4): year, month, day, hour, minute, second.
        if (digits < 4 || digits > 14 || digits % 2 != 0)
        {
            return false;
        }

        // For 'D:199812231952-08'00'' the scan counts 12 digits. Year is 19*100+98 = 1998, month
        // 12, day 23, time 19:52, and seconds default to 0. The remainder '-08'00'' goes to
        // TryParseOffset.
        var year = TwoDigits(s, 0) * 100 + TwoDigits(s, 2);
        var month = digits >= 6 ? TwoDigits(s, 4) : 1;
        var day = digits >= 8 ? TwoDigits(s, 6) : 1;
        var hour = digits >= 10 ? TwoDigits(s, 8) : 0;
        var minute = digits >= 12 ? TwoDigits(s, 10) : 0;
        var second = digits >= 14 ? TwoDigits(s, 12) : 0;

        // A leap second (60) is clamped to 59, since DateTime has no field for it.
        if (second == 60)
        {
            second = 59;
        }

        // year < 1 is tested first, so short-circuiting keeps year 0 away from DaysInMonth, which
        // rejects it; four digits cap the year at 9999. The day is checked against the real month
        // length, so '20230229' fails.
        if (year < 1 || month is < 1 or > 12 || day < 1
            || day > DateTime.DaysInMonth(year, month)
            || hour > 23
            || minute > 59
            || second > 59)
        {
            return false;
        }

        // Whatever follows the digits must be a valid offset. An empty remainder leaves
        // TimeSpan.Zero, so a date without a zone is read as UTC.
        if (!TryParseOffset(s.Slice(digits), out TimeSpan offset))
        {
            return false;
        }

        // The fields are already in range, but the constructor still throws when the offset moves
        // the UTC instant outside its limits, as with 0001-01-01 00:00 at +01:00.
        try
        {
            value = new DateTimeOffset(year, month, day, hour, minute, second, offset);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    // *true* when the remainder is a valid PDF offset: empty (unknown/local),
    // Z in any of "Z", "Z00", "Z00'00'" and regional forms, or a signed
    // hh / hh' / hh'mm / hh'mm' with hh up to 14 (the international date line,
    // +14:00, is the largest real offset) and mm up to 59 but not with hh=14.
    private static bool TryParseOffset(ReadOnlySpan<char> s, out TimeSpan offset)
    {
        offset = TimeSpan.Zero;
        s = s.TrimEnd();
        if (s.IsEmpty)
        {
            return true;
        }

        var sign = s[0];
        if (sign == 'Z' || sign == 'z')
        {
            // After Z only zeros, apostrophes or colons may follow, and the offset stays zero.
            return IsApostropheClock(s.Slice(1));
        }

        if (sign != '+' && sign != '-')
        {
            return false;
        }

        s = s.Slice(1);
        // Two hour digits must follow the sign, so '+5' is rejected.
        if (s.Length < 2 || !char.IsAsciiDigit(s[0]) || !char.IsAsciiDigit(s[1]))
        {
            return false;
        }

        var hours = TwoDigits(s, 0);
        s = s.Slice(2);
        // One apostrophe or colon may separate hours from minutes, so both '+05'30'' and '+05:30'
        // reach the minute read.
        if (!s.IsEmpty && (s[0] == '\'' || s[0] == ':'))
        {
            s = s.Slice(1);
        }

        var minutes = 0;
        if (s.Length >= 2 && char.IsAsciiDigit(s[0]) && char.IsAsciiDigit(s[1]))
        {
            minutes = TwoDigits(s, 0);
            s = s.Slice(2);
        }

        // *h'* keeps the trailing apostrophe (same reasoning as hh'mm').
        if (!s.IsEmpty && s[0] == '\'')
        {
            s = s.Slice(1);
        }

        // Leftover characters or an out-of-range value reject the offset. '+05'30'' gives 5 h 30
        // min, while '+14'30'' fails because 14 allows no minutes.
        if (!s.IsEmpty || hours > 14 || minutes > 59 || (hours == 14 && minutes > 0))
        {
            return false;
        }

        offset = new TimeSpan(hours, minutes, 0);
        // Negating after construction keeps the minutes on the same side as the hours, so
        // '-08'30'' becomes -08:30.
        if (sign == '-')
        {
            offset = -offset;
        }

        return true;
    }

    // The apostrophe clock: zeros followed by an optional closing apostrophe
    // ("Z00", "00'", "00'00") -- only recognized when the Z is present; the
    // mandatory closing apostrophe of "Z00'00'" is not checked.
    private static bool IsApostropheClock(ReadOnlySpan<char> s)
    {
        for (var i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '0' && c != '\'' && c != ':')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// No digit or bounds check is done here; callers only pass positions already confirmed as two
    /// ASCII digits.
    /// </summary>
    private static int TwoDigits(ReadOnlySpan<char> s, int start) =>
        (s[start] - '0') * 10 + (s[start + 1] - '0');
}
