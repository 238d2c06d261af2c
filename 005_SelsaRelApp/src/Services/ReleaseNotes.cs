/*
 * Turns the Markdown notes embedded in the assembly into a flat list of NoteBlock records. Load
 * reads the resource as UTF-8 text, Parse walks it line by line, and ParseInlines splits each
 * block's text into formatted runs. Across lines, Parse keeps a paragraph buffer, at most one
 * pending list item, and flags for an open HTML comment or code fence. Its local Flush emits
 * whatever is pending before any new block starts. The generated regexes at the end classify
 * headings, rules, list lines and links.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace SelsaRel.App.Services;

/// <summary>
/// Loads and parses the release notes compiled into the application.
/// </summary>
/// <remarks>
/// The notes live in a single Markdown file, <c>005_SelsaRelApp/src/ReleaseNotes.md</c>. It is
/// embedded as a resource under the fixed name <see cref="ResourceName"/>, so the model always
/// finds the file regardless of how the build names logical resources.
///
/// <para>
/// The parser covers the dialect the file is written in, nothing more: headings, bullet and
/// numbered lists (with nesting), paragraphs, inline bold, italic and code spans, <c>---</c>
/// rules, and HTML comments. Everything else is carried through as literal text so an unexpected
/// construct shows up in the notes rather than disappearing from them.
/// </para>
/// </remarks>
public static partial class ReleaseNotes
{
    /// <summary>
    /// The manifest name of the embedded notes file.
    /// </summary>
    public const string ResourceName = "SelsaRel.ReleaseNotes.md";

    /// <summary>
    /// Reads the embedded notes file, or <c>null</c> if this build contains none.
    /// </summary>
    public static string? Load(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        using Stream? stream = assembly.GetManifestResourceStream(ResourceName);
        // A missing resource gives null rather than an exception, so callers must treat null as
        // having no notes.
        if (stream is null)
        {
            return null;
        }

        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Parses Markdown into blocks.
    /// </summary>
    public static IReadOnlyList<NoteBlock> Parse(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);

        List<NoteBlock> blocks = [];
        StringBuilder paragraph = new();
        (int Level, string Marker, StringBuilder Text)? item = null;

        // Emits the buffered paragraph and then the pending item. At most one of them is ever
        // non-empty, because starting a list item flushes first, and prose after an item flushes
        // that item before it is buffered.
        void Flush()
        {
            if (paragraph.Length > 0)
            {
                blocks.Add(new(NoteBlockKind.Paragraph, 0, ParseInlines(paragraph.ToString())));
                paragraph.Clear();
            }

            if (item is { } pending)
            {
                blocks.Add(new(NoteBlockKind.Bullet, pending.Level, ParseInlines(pending.Text.ToString()), pending.Marker));
                item = null;
            }
        }

        const string CommentStart = "<!--";
        const string CommentEnd = "-->";

        bool commentOpen = false;
        bool fenced = false;

        // Converts CRLF and lone CR to LF before splitting, so each physical line is seen once. A
        // trailing newline yields a final empty line, which only flushes.
        foreach (string raw in markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Tabs become four spaces so indentation is measured in spaces alone; ListLine's
            // leading-space count drives the nesting level.
            string line = raw.Replace("\t", "    ");
            string trimmed = line.Trim();

            // An HTML comment spanning several lines. It is file-level commentary, not notes.
            if (commentOpen)
            {
                // Lines are skipped until one contains the closer. Any text after it is handled as
                // a fresh unindented line, because line is replaced by the trimmed remainder.
                int end = trimmed.IndexOf(CommentEnd, StringComparison.Ordinal);
                if (end < 0)
                {
                    continue;
                }

                commentOpen = false;
                trimmed = trimmed[(end + CommentEnd.Length)..].Trim();
                line = trimmed;
                if (trimmed.Length == 0)
                {
                    continue;
                }
            }

            if (trimmed.StartsWith(CommentStart, StringComparison.Ordinal))
            {
                // The search starts after the opener, so the opener's own dashes are not read as
                // its end. A comment that does not begin the line is not recognised and stays
                // literal text.
                int end = trimmed.IndexOf(CommentEnd, CommentStart.Length, StringComparison.Ordinal);
                if (end < 0)
                {
                    commentOpen = true;
                    continue;
                }

                // Only the text after the comment survives: '<!-- x --> Fixed' leaves 'Fixed' to
                // be parsed.
                trimmed = trimmed[(end + CommentEnd.Length)..].Trim();
                line = trimmed;
                if (trimmed.Length == 0)
                {
                    continue;
                }
            }

            // A fenced code block is rendered as monospaced paragraphs, one per line, so its
            // contents are never reparsed as notes.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                // Flushing here closes any open paragraph or item at both the opening and the
                // closing fence. The fence line itself, including any language tag, is dropped.
                Flush();
                fenced = !fenced;
                continue;
            }

            if (fenced)
            {
                // Each fenced line, even a blank one, becomes its own paragraph holding a single
                // Code run. Blank lines reach this point because this test comes before the
                // empty-line check, and only trailing spaces are trimmed, so indentation inside
                // the block survives.
                blocks.Add(new(
                    NoteBlockKind.Paragraph,
                    0,
                    [new(line.TrimEnd(), false, false, Code: true)]));
                continue;
            }

            if (trimmed.Length == 0)
            {
                Flush();
                continue;
            }

            // Matches the trimmed line, so an indented '#' still makes a heading. Group 1's hash
            // count is the Level and trailing hashes are stripped: '## Fixes ##' gives level 2
            // with the text 'Fixes'.
            Match heading = HeadingLine().Match(trimmed);
            if (heading.Success)
            {
                Flush();
                string text = heading.Groups[2].Value.TrimEnd('#').TrimEnd();
                blocks.Add(new(NoteBlockKind.Heading, heading.Groups[1].Length, ParseInlines(text)));
                continue;
            }

            // Only unbroken runs such as '---' count as rules, and they just end the current
            // block. '* * *' instead matches ListLine as an item whose text is '* *'.
            if (RuleLine().IsMatch(trimmed))
            {
                Flush();
                continue;
            }

            // Matches the untrimmed line, so the leading spaces in group 1 give the depth at two
            // per level. '    - x' is level 2, and an odd indent rounds down.
            Match list = ListLine().Match(line);
            if (list.Success)
            {
                Flush();
                int level = list.Groups[1].Length / 2;
                string marker = list.Groups[2].Value;
                // Numbers keep their value but always end in '.', so '3)' and '3.' both become
                // '3.'. Every -, * or + bullet becomes '•'.
                marker = char.IsDigit(marker[0])
                    ? marker.TrimEnd(')').TrimEnd('.') + "."
                    : "•";
                // The item is held open rather than emitted, so that later indented lines can be
                // appended to it.
                item = (level, marker, new(list.Groups[3].Value.Trim()));
                continue;
            }

            // A quote marker is dropped; the quoted text reads like any other line.
            if (trimmed.StartsWith('>'))
            {
                trimmed = trimmed.TrimStart('>').Trim();
            }

            // An indented line continues the item it sits inside; an unindented one starts new prose.
            if (item is { } current && line.StartsWith(' '))
            {
                // Joined with a single space, as paragraph lines are below, so soft-wrapped
                // Markdown reads as one run.
                current.Text.Append(' ').Append(trimmed);
                continue;
            }

            // An unindented line after an item ends that item and starts a paragraph.
            if (item is not null)
            {
                Flush();
            }

            if (paragraph.Length > 0)
            {
                paragraph.Append(' ');
            }

            paragraph.Append(trimmed);
        }

        Flush();
        return blocks;
    }

    /// <summary>
    /// Parses the inline formatting in a run of text: bold, italic, and <c>code</c> spans.
    /// </summary>
    public static IReadOnlyList<NoteInline> ParseInlines(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        List<NoteInline> runs = [];
        StringBuilder current = new();
        bool bold = false;
        bool italic = false;

        // Emits the buffer with the bold and italic flags in force at that moment, so it must run
        // before either flag flips. An empty buffer produces no run.
        void Close(bool code = false)
        {
            if (current.Length > 0)
            {
                runs.Add(new(current.ToString(), bold, italic, code));
                current.Clear();
            }
        }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // `\*` and friends mean a literal character, not a marker.
            if (c == '\\' && i + 1 < text.Length && IsEscapable(text[i + 1]))
            {
                // The escaped character is appended and skipped past, so it never reaches the
                // marker checks. A backslash before any other character stays literal.
                current.Append(text[++i]);
                continue;
            }

            if (c == '`')
            {
                // An unmatched backtick falls through and is kept as a literal. A code run also
                // takes the current bold and italic flags, so '**`x`**' yields a bold code run.
                int end = text.IndexOf('`', i + 1);
                if (end > i)
                {
                    Close();
                    current.Append(text, i + 1, end - i - 1);
                    Close(code: true);
                    i = end;
                    continue;
                }
            }

            // A doubled '**' or '__' toggles bold. A single '_' never makes italic; only '*' does.
            if ((c == '*' || c == '_') && i + 1 < text.Length && text[i + 1] == c)
            {
                // `**` only toggles when there is a closing pair ahead; otherwise it is literal.
                if (!bold && text.IndexOf(new string(c, 2), i + 2, StringComparison.Ordinal) <= i + 2)
                {
                    // Only the first star is appended here. The second is examined on the next
                    // pass, where it may still act as an italic marker.
                    current.Append(c);
                    continue;
                }

                // Closing needs no lookahead: any pair seen while bold is on ends it, and i++
                // consumes the second marker.
                Close();
                bold = !bold;
                i++;
                continue;
            }

            if (c == '*')
            {
                // A lone asterisk emphasises only when there is a matching one to close it, and
                // never when it is just an arithmetic sign or a bullet character.
                bool opens = !italic
                    && i + 1 < text.Length
                    && !char.IsWhiteSpace(text[i + 1])
                    && text.IndexOf('*', i + 1) > i + 1;
                // Closing needs a non-space before the star. In 'a *b *' the second star stays
                // literal and italic runs on to the end.
                bool closes = italic && i > 0 && !char.IsWhiteSpace(text[i - 1]);
                if (opens || closes)
                {
                    Close();
                    italic = !italic;
                    continue;
                }
            }

            // A link shows as its text. Nothing here opens a browser: the notes never leave the
            // process, so a link is just words.
            if (c == '[')
            {
                // Match(text, i) may find a link further on, so the Index check requires the link
                // to start at this bracket. Only the bracketed text is kept; the target in group 2
                // is discarded.
                Match link = LinkAt().Match(text, i);
                if (link.Success && link.Index == i)
                {
                    current.Append(link.Groups[1].Value);
                    // Advancing by the length minus one lands on ')', so the loop's i++ steps past
                    // the whole link.
                    i += link.Length - 1;
                    continue;
                }
            }

            current.Append(c);
        }

        // Bold or italic still open at the end simply applies to the trailing text.
        Close();
        return runs;
    }

    /// <summary>
    /// A backslash escapes only these characters.
    /// </summary>
    private static bool IsEscapable(char c) => c is '*' or '_' or '`' or '\\' or '#' or '-' or '(' or ')' or '[' or ']' or '>';

    /// <summary>
    /// Whitespace is required after one to six hashes, so '#tag' and '####### x' stay paragraphs.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex HeadingLine();

    [GeneratedRegex(@"^(?:-{3,}|\*{3,}|_{3,})$")]
    private static partial Regex RuleLine();

    /// <summary>
    /// Numbered items take at most three digits. The marker must be followed by whitespace, so '-x'
    /// and '1.5' stay plain text.
    /// </summary>
    [GeneratedRegex(@"^( *)([-*+]|\d{1,3}[.)])\s+(.*)$")]
    private static partial Regex ListLine();

    /// <summary>
    /// The target may not contain ')' or whitespace. A link whose target has either is left as
    /// literal text.
    /// </summary>
    [GeneratedRegex(@"\[([^\]]*)\]\(([^)\s]*)\)")]
    private static partial Regex LinkAt();
}
