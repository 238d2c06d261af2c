/*
 * Holds the segment array from LoadFileTemplate and turns it into one record's text: Evaluate asks
 * each segment for its value at the context's current document and concatenates the results. The
 * internal query methods let callers check which token kinds a template reads, whether it is a
 * lone multi-value token and whether a date token relies on the base format, before evaluating
 * anything. TemplateSegment tells literals from tokens by whether Literal is null.
 */
using System.Text;

namespace SelsaRel.Core.Export;

/// <summary>A compiled load-file template: the final string for a document is the concatenation of its segments'
/// text, whether it fills a .opt line or a DAT column. "" means "omit".</summary>
public sealed class CompiledLoadFileTemplate
{
    private readonly TemplateSegment[] _segments;

    internal CompiledLoadFileTemplate(string template, TemplateSegment[] segments)
    {
        Template = template;
        _segments = segments;
    }

    public string Template { get; }

    /// <summary>True iff any token segment reads one of the given token kinds.</summary>
    internal bool UsesAny(ReadOnlySpan<LoadFileToken> tokens)
    {
        // Literal segments also carry BegDoc as their Token, so the Literal == null test keeps
        // them from matching.
        foreach (var s in _segments) if (s.Literal == null && tokens.Contains(s.Token)) return true;
        return false;
    }

    /// <summary>The distinct token kinds among <paramref name="tokens"/> this template reads, in template order
    /// (duplicates collapsed).</summary>
    internal IEnumerable<LoadFileToken> TokensAmong(LoadFileToken[] tokens) =>
        _segments.Where(s => s.Literal == null && tokens.Contains(s.Token)).Select(s => s.Token).Distinct();

    /// <summary>True iff the template is EXACTLY ONE token segment, of a multi-value kind (<see cref="LoadFileRecordContext.MultiValueTokens"/>).
    /// <paramref name="token"/>/<paramref name="schemaIndex"/> are the kind and its schema (-1 = primary).</summary>
    internal bool TryGetSingleMultiValueToken(out LoadFileToken token, out int schemaIndex)
    {
        // The list pattern needs exactly one segment, so "{NOTES}" matches while "{NOTES};" or
        // "x{NOTES}" doesn't.
        if (_segments is [{ Literal: null, Token: var t, SchemaIndex: var s }] && LoadFileRecordContext.MultiValueTokens.Contains(t))
        { token = t; schemaIndex = s; return true; }
        // On false the out values are BegDoc and -1, which carry no meaning.
        token = LoadFileToken.BegDoc; schemaIndex = -1; return false;
    }

    /// <summary>True iff any of this template's <b>date</b> token segments (<see cref="LoadFileRecordContext.DateTokens"/>) renders
    /// with the BASE date format (no per-token ":<i>date format</i>").</summary>
    internal bool UsesDefaultDateFormat()
    {
        // A segment with its own Format ignores the base format, so only date segments with a null
        // Format count.
        foreach (var s in _segments) if (s.Literal == null && s.Format == null && LoadFileRecordContext.DateTokens.Contains(s.Token)) return true;
        return false;
    }

    /// <summary>The evaluated text for the current document of <paramref name="context"/>.</summary>
    /// <remarks>Templates of zero or one segment skip the StringBuilder.</remarks>
    public string Evaluate(LoadFileRecordContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        switch (_segments.Length)
        {
            // An empty template evaluates to "", the omit value.
            case 0: return "";
            // A single segment's string is returned directly, without a StringBuilder.
            case 1: return _segments[0].Evaluate(context);
            default:
                var sb = new StringBuilder();
                foreach (var segment in _segments) sb.Append(segment.Evaluate(context));
                return sb.ToString();
        }
    }
}

/// <summary>One piece of a template: literal text, or a token with an optional schema argument (<see cref="PrimarySchema"/> = none).</summary>
internal readonly record struct TemplateSegment(string? Literal, LoadFileToken Token, int SchemaIndex, string? Format)
{
    /// <summary>The <see cref="SchemaIndex"/> sentinel: no explicit schema name -- the document's PRIMARY numbering.</summary>
    public const int PrimarySchema = -1;

    /// <summary>
    /// A literal also gets BegDoc and PrimarySchema, so only Literal tells it apart from a token
    /// segment.
    /// </summary>
    public static TemplateSegment Text(string literal) => new(literal, LoadFileToken.BegDoc, PrimarySchema, null);
    public static TemplateSegment Value(LoadFileToken token, int schemaIndex, string? format = null) => new(null, token, schemaIndex, format);

    /// <summary>
    /// A literal is returned as written; a token is resolved at whatever document the context's
    /// cursor is on when this is called.
    /// </summary>
    public string Evaluate(LoadFileRecordContext context) => Literal ?? context.GetValue(Token, SchemaIndex, Format);
}
