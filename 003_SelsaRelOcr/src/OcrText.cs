/*
 * Cleans recognised page text line by line for display and search, keeping case, punctuation and
 * leading indentation. Line breaks are rewritten as CRLF, runs of inner blank lines keep their
 * count, and leading and trailing blank lines disappear.
 */
using System.Text;

namespace SelsaRel.Ocr;

/// <summary>
/// Whole-page text normalisation, separate from search normalisation.
///
/// <para>
/// Page text is for display, for FTS and for RAG, so it keeps case and punctuation
/// and only removes structure that carries no content.
/// </para>
/// </summary>
internal static class OcrText
{
    /// <summary>
    /// Trims trailing whitespace from each line, removes control characters (keeping
    /// tab), and drops leading and trailing blank lines.
    /// </summary>
    public static string Normalize(string raw)
    {
        var output = new StringBuilder(raw.Length + raw.Length / 16);
        var pending = new StringBuilder();
        // Counts blank lines since the last kept line, and only once something has already been
        // output.
        int blankRun = 0;

        foreach (var line in raw.AsSpan().EnumerateLines())
        {
            pending.Clear();
            foreach (var ch in line)
            {
                // Keep tab; drop every other control character.
                if (ch == '\t' || !char.IsControl(ch))
                {
                    pending.Append(ch);
                }
            }

            int end = pending.Length;
            // Trailing whitespace is cut by moving end back rather than editing pending; a line of
            // only spaces or tabs ends with end at zero and counts as blank.
            while (end > 0 && char.IsWhiteSpace(pending[end - 1]))
            {
                end--;
            }

            if (end == 0)
            {
                // Blank line: drop leading ones entirely.
                if (output.Length > 0)
                {
                    blankRun++;
                }
                continue;
            }

            if (output.Length > 0)
            {
                // Pending blanks are emitted only because a non-empty line followed them,
                // so the text never ends in them.
                for (int i = 0; i <= blankRun; i++)
                {
                    // One break ends the previous line and one more is added per pending blank:
                    // two blank lines between "A" and "B" append three CRLFs, giving A, two empty
                    // lines, then B.
                    output.Append("\r\n");
                }
            }

            blankRun = 0;
            output.Append(pending, 0, end);
        }

        return output.ToString();
    }
}
