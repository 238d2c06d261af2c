/*
 * Decides whether a stamped page must be read back. Scan walks a page's concatenated content
 * operators once, without interpreting them, and records what could change how operators appended
 * after them are drawn: graphics states left open or closed too often, a matrix left set outside
 * any q, a text object, path, marked-content or compatibility section left open, inline images,
 * operands or a comment left unfinished at the end, nesting deeper than readers support, and bytes
 * that aren't content syntax. It also counts the page objects the operators draw. Assess adds what
 * the writer knows about the page and returns every risk found as StampRisk flags.
 */
using System.Text;

namespace SelsaRel.Pdf;

/// <summary>What a scan of a page's content found: the objects it draws and the risks it leaves for appended stamps.</summary>
internal sealed record ContentFacts(int Objects, StampRisk Risks);

internal static class StampRiskRule
{
    /// <summary>The deepest q nesting PDF readers are required to support.</summary>
    internal const int MaxGraphicsDepth = 28;

    /// <summary>Operators that paint the current path, each drawing one path object.</summary>
    private static readonly HashSet<string> Painting = ["S", "s", "f", "F", "f*", "B", "B*", "b", "b*"];

    /// <summary>Operators that build a path, which stays open until painted or ended with n.</summary>
    private static readonly HashSet<string> PathBuilding = ["m", "l", "c", "v", "y", "h", "re"];

    /// <summary>The remaining operators of the content-stream syntax.</summary>
    private static readonly HashSet<string> Other =
    [
        "w", "J", "j", "M", "d", "ri", "i", "gs", "W", "W*", "n",
        "CS", "cs", "SC", "SCN", "sc", "scn", "G", "g", "RG", "rg", "K", "k",
        "Tc", "Tw", "Tz", "TL", "Tf", "Tr", "Ts", "Td", "TD", "Tm", "T*",
        "d0", "d1", "MP", "DP", "true", "false", "null",
    ];

    /// <summary>Whether appended operators can be drawn differently than written after <paramref name="content"/>.</summary>
    public static ContentFacts Scan(ReadOnlySpan<byte> content)
    {
        var risks = StampRisk.None;
        int objects = 0, operands = 0, depth = 0, marked = 0, compatibility = 0, arrays = 0;
        bool text = false, path = false;
        int at = 0;
        while (true)
        {
            while (at < content.Length && PdfSyntax.IsWhitespace(content[at]))
                at++;
            if (at >= content.Length)
                break;

            byte b = content[at];
            if (b == (byte)'%')
            {
                int end = content[at..].IndexOfAny((byte)'\r', (byte)'\n');
                if (end < 0)
                {
                    // A comment without a line end swallows whatever is appended to the content.
                    risks |= StampRisk.UnfinishedEnd;
                    break;
                }

                at += end;
                continue;
            }

            int start = at;
            bool skipped = b switch
            {
                (byte)'(' => SkipLiteral(content, ref at),
                (byte)'<' when at + 1 < content.Length && content[at + 1] == (byte)'<' => SkipDictionary(content, ref at),
                (byte)'<' => SkipTo(content, ref at, (byte)'>'),
                (byte)'/' => SkipRegular(content, ref at, 1),
                (byte)'[' => Step(ref at),
                (byte)']' => Step(ref at),
                (byte)')' or (byte)'>' or (byte)'{' or (byte)'}' => false,
                _ => SkipRegular(content, ref at, 0),
            };
            if (!skipped)
            {
                risks |= StampRisk.Malformed;
                break;
            }

            if (b == (byte)'[')
            {
                if (++arrays > PdfSyntax.MaxNesting)
                    risks |= StampRisk.TooDeep;
                continue;
            }

            if (b == (byte)']')
            {
                if (--arrays < 0)
                {
                    risks |= StampRisk.Malformed;
                    break;
                }

                operands++;
                continue;
            }

            var token = Encoding.Latin1.GetString(content[start..at]);
            if (arrays > 0 || b is (byte)'(' or (byte)'<' or (byte)'/' or (byte)'+' or (byte)'-' or (byte)'.' or (>= (byte)'0' and <= (byte)'9')
                || token is "true" or "false" or "null")
            {
                operands++;
                continue;
            }

            operands = 0;
            switch (token)
            {
                case "q":
                    if (++depth > MaxGraphicsDepth)
                        risks |= StampRisk.TooDeep;
                    break;
                case "Q":
                    if (depth == 0)
                        risks |= StampRisk.GraphicsState;
                    else
                        depth--;
                    break;
                case "cm":
                    if (depth == 0)
                        risks |= StampRisk.MatrixLeft;
                    break;
                case "BT":
                    if (text)
                        risks |= StampRisk.Malformed;
                    text = true;
                    break;
                case "ET":
                    if (!text)
                        risks |= StampRisk.Malformed;
                    text = false;
                    break;
                case "Tj" or "TJ" or "'" or "\"" or "Do" or "sh":
                    objects++;
                    break;
                case "BI":
                    if (!SkipInlineImage(content, ref at))
                    {
                        risks |= StampRisk.Malformed | StampRisk.InlineImage;
                        return new ContentFacts(objects, risks);
                    }

                    risks |= StampRisk.InlineImage;
                    objects++;
                    break;
                case "BMC" or "BDC":
                    marked++;
                    break;
                case "EMC":
                    if (marked == 0)
                        risks |= StampRisk.MarkedContent;
                    else
                        marked--;
                    break;
                case "BX":
                    compatibility++;
                    risks |= StampRisk.Compatibility;
                    break;
                case "EX":
                    compatibility = Math.Max(0, compatibility - 1);
                    break;
                default:
                    if (Painting.Contains(token))
                    {
                        objects++;
                        path = false;
                    }
                    else if (PathBuilding.Contains(token))
                        path = true;
                    else if (token == "n")
                        path = false;
                    else if (!Other.Contains(token))
                        // PDFium skips operators it doesn't know; another reader may not.
                        risks |= StampRisk.Compatibility;
                    break;
            }
        }

        if (depth > 0) risks |= StampRisk.GraphicsState;
        if (text) risks |= StampRisk.TextObject;
        if (path) risks |= StampRisk.OpenPath;
        if (marked > 0) risks |= StampRisk.MarkedContent;
        if (compatibility > 0) risks |= StampRisk.Compatibility;
        if (operands > 0 || arrays > 0) risks |= StampRisk.UnfinishedEnd;
        return new ContentFacts(objects, risks);
    }

    /// <summary>
    /// Every reason the stamps of a page must be read back: images on it, a private import, no
    /// q … Q wrapper (which also leaves a matrix set by the content in force), no objects or no
    /// painting operators to compare, unreadable content, whatever the content scan found, and an
    /// object count that disagrees with what PDFium parsed.
    /// </summary>
    public static StampRisk Assess(bool images, bool privateCopy, bool wrapped, int objects, ContentFacts? facts)
    {
        var risk = StampRisk.None;
        if (images) risk |= StampRisk.Images;
        if (privateCopy) risk |= StampRisk.PrivateCopy;
        if (!wrapped) risk |= StampRisk.NotWrapped;
        if (objects == 0) risk |= StampRisk.NoObjects;
        if (facts is null)
            return risk | StampRisk.ContentUnread;

        // Inside the wrapper a matrix the content sets ends with its Q.
        risk |= wrapped ? facts.Risks & ~StampRisk.MatrixLeft : facts.Risks;
        if (facts.Objects == 0) risk |= StampRisk.NoPainting;
        if (facts.Objects != objects) risk |= StampRisk.ObjectCount;
        return risk;
    }

    private static bool Step(ref int at)
    {
        at++;
        return true;
    }

    /// <summary>A run of regular characters from <paramref name="at"/> + <paramref name="skip"/>; false when there is none.</summary>
    private static bool SkipRegular(ReadOnlySpan<byte> content, ref int at, int skip)
    {
        int start = at;
        at += skip;
        while (at < content.Length && !PdfSyntax.IsWhitespace(content[at]) && !PdfTextString.IsDelimiter(content[at]))
            at++;
        return at > start;
    }

    private static bool SkipTo(ReadOnlySpan<byte> content, ref int at, byte terminator)
    {
        int end = content[(at + 1)..].IndexOf(terminator);
        if (end < 0)
            return false;
        at += end + 2;
        return true;
    }

    private static bool SkipLiteral(ReadOnlySpan<byte> content, ref int at)
    {
        int nesting = 0;
        for (; at < content.Length; at++)
        {
            byte b = content[at];
            if (b == (byte)'\\')
                at++;
            else if (b == (byte)'(')
                nesting++;
            else if (b == (byte)')' && --nesting == 0)
            {
                at++;
                return true;
            }
        }

        return false;
    }

    /// <summary>A dictionary operand, such as a BDC property list, skipped through its matching &gt;&gt;.</summary>
    private static bool SkipDictionary(ReadOnlySpan<byte> content, ref int at)
    {
        int nesting = 0;
        while (at < content.Length)
        {
            if (content[at] == (byte)'(')
            {
                if (!SkipLiteral(content, ref at))
                    return false;
                continue;
            }

            if (at + 1 < content.Length && content[at] == (byte)'<' && content[at + 1] == (byte)'<')
            {
                if (++nesting > PdfSyntax.MaxNesting)
                    return false;
                at += 2;
            }
            else if (at + 1 < content.Length && content[at] == (byte)'>' && content[at + 1] == (byte)'>')
            {
                at += 2;
                if (--nesting == 0)
                    return true;
            }
            else
                at++;
        }

        return false;
    }

    /// <summary>
    /// From after BI: the image's parameters up to ID, one white-space byte, then its data up to an
    /// EI that stands between white space and white space or the end.
    /// </summary>
    private static bool SkipInlineImage(ReadOnlySpan<byte> content, ref int at)
    {
        int id = content[at..].IndexOf("ID"u8);
        if (id < 0)
            return false;

        at += id + 3;
        for (int i = at; i + 1 < content.Length; i++)
        {
            if (content[i] == (byte)'E' && content[i + 1] == (byte)'I' && PdfSyntax.IsWhitespace(content[i - 1])
                && (i + 2 == content.Length || PdfSyntax.IsWhitespace(content[i + 2])))
            {
                at = i + 2;
                return true;
            }
        }

        return false;
    }
}
