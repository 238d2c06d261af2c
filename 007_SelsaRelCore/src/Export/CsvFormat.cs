/*
 * Writes CRLF-terminated delimited rows, quoting each field on its own through Quote.
 */
namespace SelsaRel.Core.Export;

/// <summary>
/// Standard CSV quoting: a field is wrapped in double quotes only when it needs to be (it contains
/// a double quote, the delimiter, or a line break), and an embedded quote is escaped by doubling it.
/// </summary>
internal static class CsvFormat
{
    public static void WriteRow(TextWriter writer, IReadOnlyList<string> values, string delimiter)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
                writer.Write(delimiter);

            writer.Write(Quote(values[i], delimiter));
        }

        writer.Write("\r\n");
    }

    /// <summary>Returns the field quoted only when necessary.</summary>
    public static string Quote(string value, string delimiter)
    {
        // An empty delimiter skips the delimiter test rather than matching every string.
        bool needsQuoting =
            value.AsSpan().ContainsAny('"', '\r', '\n')
            || (delimiter.Length > 0 && value.Contains(delimiter, StringComparison.Ordinal));

        // Example: say "hi" becomes "say ""hi"""; an empty or plain value is written unchanged.
        return needsQuoting ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    }
}
