/*
 * Writes one .dat record by joining qualifier-wrapped values with the delimiter. Each value is
 * cleaned first so neither a line break nor the enclosing character can split the record.
 */
namespace SelsaRel.Core.Export;

/// <summary>
/// The Concordance/Relativity .dat row format.
///
/// CRLF-terminated rows, every value wrapped in the text qualifier regardless of content. A
/// qualifier inside a value is replaced rather than escaped, and embedded line breaks are replaced
/// as well — a .dat reader takes one record per (logical) line, so a raw newline inside a value
/// arrives as a broken record.
/// </summary>
internal static class DatFormat
{
    public static void WriteRow(TextWriter writer, IReadOnlyList<string> values, DatOptions options)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
                writer.Write(options.FieldDelimiter);

            // Empty values still get a qualifier pair, and an empty list writes a bare CRLF.
            writer.Write(options.TextQualifier);
            writer.Write(Clean(values[i], options));
            writer.Write(options.TextQualifier);
        }

        writer.Write("\r\n");
    }

    /// <summary>
    /// Cleans a value for a .dat field: line breaks become the replacement marker, and any
    /// occurrence of the text qualifier (or the field delimiter, when no qualifier is in use) is
    /// replaced with a harmless space.
    /// </summary>
    public static string Clean(string value, DatOptions options)
    {
        if (value.AsSpan().ContainsAny('\r', '\n'))
        {
            // The CRLF pair is replaced first so it yields one marker rather than two: with marker
            // M, "a\r\nb" becomes "aMb", not "aMMb".
            value = value
                .Replace("\r\n", options.NewlineReplacement, StringComparison.Ordinal)
                .Replace("\r", options.NewlineReplacement, StringComparison.Ordinal)
                .Replace("\n", options.NewlineReplacement, StringComparison.Ordinal);
        }

        /* With no qualifier the delimiter is the only thing separating fields; with one, the
         * qualifier is what would end the field early. */
        string toxic = options.TextQualifier.Length > 0 ? options.TextQualifier : options.FieldDelimiter;

        // Runs after the newline replacement, so a marker containing the qualifier is replaced
        // too; when both qualifier and delimiter are empty, nothing is replaced.
        if (toxic.Length > 0 && value.Contains(toxic, StringComparison.Ordinal))
            value = value.Replace(toxic, " ", StringComparison.Ordinal);

        return value;
    }
}
