/*
 * Walks a byte window with one mutable Position. SkipWhitespace, ReadRegular and the keyword and
 * integer readers consume tokens, SkipValue skips any value by bracket counting, and
 * ReadDictionary returns the raw key and value text of one dictionary. Whether the window is
 * complete decides how running out of bytes is reported: EndOfWindowException when more data may
 * follow, otherwise an InvalidDataException naming the position. Lookahead methods save Position
 * and restore it on a mismatch, and a depth counter shared across recursive calls caps nesting.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace SelsaRel.Pdf;

/// <summary>
/// A tokeniser for PDF object syntax over a window of bytes: token runs and
/// balanced dictionaries. A window that might just be cut short is told apart
/// from bytes that are not PDF syntax; <see cref="EndOfWindowException"/>
/// signals the first.
/// </summary>
internal sealed class PdfSyntax
{
    /// <summary>
    /// The caller's array is read in place, not copied.
    /// </summary>
    private readonly byte[] _bytes;
    /// <summary>
    /// True when the array holds everything there is, so running out of bytes means damage rather
    /// than truncation.
    /// </summary>
    private readonly bool _complete;

    public PdfSyntax(byte[] data, bool complete)
    {
        _bytes = data;
        _complete = complete;
        Position = 0;
    }

    /// <summary>
    /// The public setter lets callers seek to an offset; every reader advances it past what it
    /// consumed.
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// NUL, tab, line feed, form feed, carriage return and space.
    /// </summary>
    public static bool IsWhitespace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    /// <summary>PDF white space, or a comment running to the end of its line.</summary>
    public void SkipWhitespace()
    {
        while (Position < _bytes.Length)
        {
            var b = _bytes[Position];
            if (IsWhitespace(b))
            {
                Position++;
            }
            else if (b == (byte)'%')
            {
                // The comment stops before its line ending, which the outer loop then skips as
                // white space; a comment running to the window's end just ends the skip.
                while (Position < _bytes.Length && _bytes[Position] is not (byte)'\n' and not (byte)'\r')
                    Position++;
            }
            else
            {
                return;
            }
        }
    }

    /// <summary>One regular token: bytes up to white space or a delimiter.</summary>
    public string ReadRegular()
    {
        SkipWhitespace();
        // At least one byte is required; an exhausted window raises EndOfWindowException or
        // damage, depending on completeness.
        Need(1);
        var start = Position;
        // Stops at a delimiter without consuming it, so at '/' or '<' the token is empty.
        while (Position < _bytes.Length
               && !IsWhitespace(_bytes[Position])
               && !PdfTextString.IsDelimiter(_bytes[Position]))
        {
            Position++;
        }

        // A token touching the end of an incomplete window might continue past it: '12' could be
        // the start of '123'.
        if (Position == _bytes.Length && !_complete) throw new EndOfWindowException();

        // Latin1 maps each byte to one char, so the token's text matches its bytes exactly.
        return Encoding.Latin1.GetString(_bytes, start, Position - start);
    }

    public bool TryReadKeyword(string keyword)
    {
        var mark = Position;
        if (ReadRegular() == keyword) return true;
        Position = mark;
        return false;
    }

    public void ExpectKeyword(string keyword)
    {
        if (!TryReadKeyword(keyword)) throw Damaged($"'{keyword}' expected");
    }

    public long ReadInteger()
    {
        var token = ReadRegular();
        // AllowLeadingSign accepts '-3' and '+3' but rejects '3.0'; the message shows at most 20
        // characters of the token.
        if (!long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            throw Damaged($"an integer expected, '{Shorten(token)}' found");
        return value;
    }

    /// <summary>At <c>N G obj</c>, exactly that and nothing more.</summary>
    public bool AtObjectHeader()
    {
        var mark = Position;
        try
        {
            // Example: '12 0 obj' gives true, while '12 0 R' or '12 obj' gives false. Position is
            // restored in every case, and an EndOfWindowException still escapes because only
            // InvalidDataException is caught.
            return IsInteger(ReadRegular())
                   && IsInteger(ReadRegular())
                   && ReadRegular() == "obj";
        }
        catch (InvalidDataException)
        {
            return false;
        }
        finally
        {
            Position = mark;
        }
    }

    /// <summary>Name keys mapped to the raw value text they come with.</summary>
    public List<KeyValuePair<string, string>> ReadDictionary()
    {
        SkipWhitespace();
        Need(2);
        if (_bytes[Position] != (byte)'<' || _bytes[Position + 1] != (byte)'<')
            throw Damaged("a dictionary expected");
        Position += 2;

        var result = new List<KeyValuePair<string, string>>();
        while (true)
        {
            SkipWhitespace();
            Need(2);
            if (_bytes[Position] == (byte)'>' && _bytes[Position + 1] == (byte)'>')
            {
                Position += 2;
                return result;
            }

            // The key is taken by raw range and decoded with name escape
            // handling.
            if (_bytes[Position] != (byte)'/') throw Damaged("a name expected as a dictionary key");
            // Key and value are both skipped as values; the key range starts at its slash, which
            // the +1 below drops.
            var (keyStart, keyEnd) = SkipValue();
            var (valueStart, valueEnd) = SkipValue();
            // Example: '<< /Type /Catalog /Pages 3 0 R >>' yields (Type, "/Catalog") and (Pages,
            // "3 0 R"); values stay raw text and are not interpreted.
            result.Add(new KeyValuePair<string, string>(
                PdfTextString.DecodeName(_bytes.AsSpan(keyStart + 1, keyEnd - keyStart - 1)),
                Encoding.Latin1.GetString(_bytes, valueStart, valueEnd - valueStart)));
        }
    }

    /// <summary>
    /// One value — scalar, string, name, array or dictionary — skipped by
    /// bracket counting, returning its source range. An indirect reference is
    /// consumed whole because it looks like two integers: a trailing
    /// <c>N G R</c> is taken with its value.
    /// </summary>
    public (int Start, int End) SkipValue()
    {
        SkipWhitespace();
        Need(1);
        // The returned range starts after leading white space and comments and ends just past the
        // value.
        var start = Position;

        switch (_bytes[Position])
        {
            case (byte)'(':
                SkipLiteralString();
                break;

            case (byte)'<':
                Need(2);
                // '<<' opens a dictionary; any other '<' starts a hex string read through its
                // closing '>'.
                if (_bytes[Position + 1] == (byte)'<')
                {
                    Nest();
                    SkipDictionary();
                    // Depth is restored once the nested value is fully skipped, so sibling values
                    // do not accumulate depth.
                    _depth--;
                }
                else
                {
                    SkipPast((byte)'>');
                }

                break;

            case (byte)'[':
            {
                Nest();
                Position++;
                while (true)
                {
                    SkipWhitespace();
                    Need(1);
                    if (_bytes[Position] == (byte)']')
                    {
                        Position++;
                        break;
                    }

                    SkipValue();
                }

                _depth--;
                break;
            }

            case (byte)'/':
                Position++;
                while (Position < _bytes.Length
                       && !IsWhitespace(_bytes[Position])
                       && !PdfTextString.IsDelimiter(_bytes[Position]))
                {
                    Position++;
                }

                if (Position == _bytes.Length && !_complete) throw new EndOfWindowException();

                break;

            // A closing bracket or brace where a value should start is damage, not truncation.
            case (byte)'>' or (byte)'}' or (byte)']' or (byte)')' or (byte)'{':
                throw Damaged($"unexpected '{(char)_bytes[Position]}'");

            default:
            {
                var token = ReadRegular();
                // ReadRegular returns an empty token without advancing when it meets a delimiter
                // no case above handles; throwing here keeps the array and dictionary loops from
                // spinning on that byte.
                if (token.Length == 0) throw Damaged("a value expected");
                // An integer may be the object number of a reference, so the rest of one is looked
                // for.
                if (IsInteger(token)) TrySkipReferenceTail();
                break;
            }
        }

        return (start, Position);
    }

    private void TrySkipReferenceTail()
    {
        var mark = Position;
        try
        {
            SkipWhitespace();
            // Only a digit can start a generation number, so '1 /Name' is left alone without
            // reading further.
            if (Position < _bytes.Length && _bytes[Position] is >= (byte)'0' and <= (byte)'9')
            {
                // Example: after '3', ' 0 R' is consumed and the range covers '3 0 R'; in '[1 2
                // 3]' the lookahead after '1' finds '2' then '3', not R, so Position returns to
                // just after '1'.
                if (IsInteger(ReadRegular()) && ReadRegular() == "R") return;
            }
        }
        catch (InvalidDataException)
        {
        }

        Position = mark;
    }

    /// <summary>
    /// Counts nesting while skipping a value: one deliberately wrapped
    /// dictionary must not unlock arbitrarily deep recursion.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Example: 256 nested arrays or dictionaries are accepted, and the 257th opening bracket
    /// throws.
    /// </summary>
    internal const int MaxNesting = 256;

    private void Nest()
    {
        if (++_depth > MaxNesting) throw Damaged("arrays or dictionaries nested too deeply");
    }

    private void SkipDictionary()
    {
        // Called with Position at '<<'; keys and values are both skipped as plain values until
        // '>>'.
        Position += 2;
        while (true)
        {
            SkipWhitespace();
            Need(2);
            if (_bytes[Position] == (byte)'>' && _bytes[Position + 1] == (byte)'>')
            {
                Position += 2;
                return;
            }

            SkipValue();
        }
    }

    private void SkipLiteralString()
    {
        Position++;
        // PDF literal strings may hold unescaped balanced parentheses: '(a(b)c)' counts 1, 2, 1,
        // 0.
        var depth = 1;
        while (depth > 0)
        {
            Need(1);
            var b = _bytes[Position++];
            // A backslash escapes the next byte, so an escaped parenthesis neither opens nor
            // closes a level.
            if (b == (byte)'\\')
            {
                Need(1);
                Position++;
            }
            else if (b == (byte)'(') depth++;
            else if (b == (byte)')') depth--;
        }
    }

    private void SkipPast(byte terminator)
    {
        while (true)
        {
            Need(1);
            // The terminator is consumed and no other byte is inspected, so white space inside a
            // hex string is passed over.
            if (_bytes[Position++] == terminator) return;
        }
    }

    private void Need(int count)
    {
        // Example: Position 10 with count 2 and length 11 is one byte short.
        if (Position + count > _bytes.Length)
        {
            // EndOfWindowException does not derive from InvalidDataException, so the lookahead
            // catches above do not swallow it and the caller sees the truncation.
            if (!_complete) throw new EndOfWindowException();
            throw Damaged("unexpected end of file");
        }
    }

    /// <summary>
    /// The position in the message is relative to this window, not to the file.
    /// </summary>
    private InvalidDataException Damaged(string what) => new(string.Create(CultureInfo.InvariantCulture,
        $"The PDF structure is damaged at byte {Position} of the section read: {what}."));

    private static bool IsInteger(string token)
        => token.Length > 0 && long.TryParse(token, NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out _);

    private static string Shorten(string token)
        => token.Length <= 20 ? token : token[..20] + "…";

    /// <summary>
    /// The window ended before the object did. Not damage — kept distinct
    /// from <see cref="InvalidDataException"/>, which means the bytes are
    /// not PDF syntax.
    /// </summary>
    public sealed class EndOfWindowException : Exception;
}
