/*
 * PDF text strings and names as bytes. A text string is UTF-16BE when it starts with the FE FF
 * byte-order mark, UTF-8 when it starts with EF BB BF, and PDFDocEncoding otherwise; PDFDocEncoding
 * is Latin-1 except for the 0x18-0x1F and 0x7F-0xA0 ranges, which the table below maps. Writing
 * picks PDFDocEncoding when every character has a code there and UTF-16BE otherwise. Tokens come
 * out as text whose characters are single bytes, to be written through Latin-1.
 */
using System.Text;

namespace SelsaRel.Pdf;

internal static class PdfTextString
{
    /// <summary>
    /// Unicode for PDFDocEncoding codes 0x18-0x1F and 0x7F-0xA0; a zero marks a code with no
    /// character.
    /// </summary>
    private static readonly char[] Special =
    [
        '\u02D8', '\u02C7', '\u02C6', '\u02D9', '\u02DD', '\u02DB', '\u02DA', '\u02DC', // 0x18
        '\0', // 0x7F
        '\u2022', '\u2020', '\u2021', '\u2026', '\u2014', '\u2013', '\u0192', '\u2044', // 0x80
        '\u2039', '\u203A', '\u2212', '\u2030', '\u201E', '\u201C', '\u201D', '\u2018',
        '\u2019', '\u201A', '\u2122', '\uFB01', '\uFB02', '\u0141', '\u0152', '\u0160', // 0x90
        '\u0178', '\u017D', '\u0131', '\u0142', '\u0153', '\u0161', '\u017E', '\0',
        '\u20AC', // 0xA0
    ];

    /// <summary>The PDF delimiter characters: ( ) &lt; &gt; [ ] { } / %.</summary>
    public static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
        or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    /// <summary>
    /// A name's bytes after the slash, with each #xx escape replaced by the byte it stands for; a
    /// '#' not followed by two hex digits stays as it is.
    /// </summary>
    public static string DecodeName(ReadOnlySpan<byte> raw)
    {
        var bytes = new byte[raw.Length];
        int n = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] == (byte)'#' && i + 2 < raw.Length && HexValue(raw[i + 1]) is >= 0 and var high && HexValue(raw[i + 2]) is >= 0 and var low)
            {
                bytes[n++] = (byte)(high << 4 | low);
                i += 2;
            }
            else
            {
                bytes[n++] = raw[i];
            }
        }

        return Encoding.Latin1.GetString(bytes, 0, n);
    }

    /// <summary>The text a PDF text string's bytes stand for.</summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(bytes[2..(2 + ((bytes.Length - 2) & ~1))]).TrimEnd('\0');
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
            return Encoding.UTF8.GetString(bytes[3..]).TrimEnd('\0');

        var text = new StringBuilder(bytes.Length);
        foreach (byte b in bytes)
        {
            char c = b is >= 0x18 and <= 0x1F ? Special[b - 0x18]
                : b is >= 0x7F and <= 0xA0 ? Special[b - 0x7F + 8]
                : (char)b;
            // A code with no character is kept as its Latin-1 value rather than dropped.
            text.Append(c == '\0' && b != 0 ? (char)b : c);
        }

        return text.ToString().TrimEnd('\0');
    }

    /// <summary>The bytes of <paramref name="text"/> as a PDF text string: PDFDocEncoding where it fits, UTF-16BE with its byte-order mark otherwise.</summary>
    public static byte[] ToBytes(string text)
    {
        if (TryEncodePdfDoc(text, out var bytes))
            return bytes;

        var utf16 = new byte[2 + text.Length * 2];
        utf16[0] = 0xFE;
        utf16[1] = 0xFF;
        Encoding.BigEndianUnicode.GetBytes(text, 0, text.Length, utf16, 2);
        return utf16;
    }

    /// <summary>
    /// PDFDocEncoding bytes for <paramref name="text"/>, or false when a character has no code
    /// there. Tab, line feed and carriage return are the only control characters accepted.
    /// </summary>
    public static bool TryEncodePdfDoc(string text, out byte[] bytes)
    {
        bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int code = c;
            if (c is not ('\t' or '\n' or '\r' or (>= ' ' and < '\x7F') or (> '\xA0' and <= '\xFF')))
            {
                // An index into Special maps back to its code.
                int k = c == '\0' ? -1 : Array.IndexOf(Special, c);
                if (k < 0)
                {
                    bytes = [];
                    return false;
                }

                code = k < 8 ? 0x18 + k : 0x7F + k - 8;
            }

            bytes[i] = (byte)code;
        }

        return true;
    }

    /// <summary>
    /// A literal string token for <paramref name="text"/>: its <see cref="ToBytes"/> form in
    /// parentheses, with backslash, parentheses and bytes outside printable ASCII escaped.
    /// </summary>
    public static string ToToken(string text)
    {
        var token = new StringBuilder(text.Length + 2).Append('(');
        foreach (byte b in ToBytes(text))
        {
            if (b is (byte)'\\' or (byte)'(' or (byte)')')
                token.Append('\\').Append((char)b);
            else if (b is >= 0x20 and < 0x7F)
                token.Append((char)b);
            else
                token.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
        }

        return token.Append(')').ToString();
    }

    /// <summary>A hex string token for raw bytes, e.g. &lt;4142&gt; for "AB".</summary>
    public static string ToHexToken(ReadOnlySpan<byte> bytes) => "<" + Convert.ToHexString(bytes) + ">";

    private static int HexValue(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        _ => -1,
    };
}
