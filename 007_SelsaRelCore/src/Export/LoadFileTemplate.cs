/*
 * Compiles template strings into arrays of TemplateSegment, each being literal text or a token
 * with an optional schema index or date format. Parse scans characters: doubled braces become
 * literal braces, a lone '}' or an unclosed '{' is recorded as an error, and each braced body goes
 * to ParseToken. ParseToken resolves the body against the Tokens table, which derives each kind by
 * dropping underscores from its name and parsing case-insensitively, so FAMILY_PAGE_COUNT becomes
 * FamilyPageCount. Parsing carries on past errors so every problem is reported. Validate returns
 * just the errors, TryCompile builds a CompiledLoadFileTemplate only when there are none, and
 * Compile throws them all in one FormatException.
 */
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace SelsaRel.Core.Export;

/// <summary>
/// The load-file template language -- ONE structure, shared by the .opt lines and every DAT field, compiled by the
/// SAME parser so the two can never drift apart. Tokens are written <c>{NAME}</c>, <c>{NAME:schema}</c> or, for the
/// date tokens, <c>{NAME:date format}</c>; <c>{{</c> and <c>}}</c> are literal braces. Unknown tokens and schemas come
/// back as errors.
/// </summary>
public static class LoadFileTemplate
{
    /// <summary>Token name -> (kind, takes a "<schema>" argument, takes a ":<i>date format</i>" argument) --
    /// case-insensitive. The single lookup behind <see cref="Compile"/>/<see cref="TryCompile"/>/<see cref="Validate"/>.</summary>
    private static readonly Dictionary<string, (LoadFileToken Kind, bool TakesSchema, bool TakesFormat)> Tokens =
        LoadFileTokens.All.ToDictionary(token => token.Name,
            token => (Enum.Parse<LoadFileToken>(token.Name.Replace("_", "", StringComparison.Ordinal), ignoreCase: true), token.TakesSchema, token.TakesFormat), StringComparer.OrdinalIgnoreCase);

    /// <summary>The reverse: a kind's canonical name -- for plans/diagnostics that must print tokens.</summary>
    private static readonly Dictionary<LoadFileToken, string> Names = Tokens.ToDictionary(t => t.Value.Kind, t => t.Key);

    /// <summary>
    /// Throws KeyNotFoundException for a kind with no entry in Tokens.
    /// </summary>
    internal static string NameOf(LoadFileToken token) => Names[token];

    /// <summary>True iff <paramref name="format"/> is a usable date format (the vocabulary of <see cref="MetadataDates"/>).</summary>
    public static bool IsValidDateFormat(string format) => MetadataDates.IsValidFormat(format);

    /// <summary>Every problem with <paramref name="template"/> against this schema vocabulary, in order; empty = valid.
    /// "" is valid (the "omit this line/field" setting).</summary>
    public static IReadOnlyList<string> Validate(string template, IReadOnlyCollection<string> schemaNames)
    {
        ArgumentNullException.ThrowIfNull(schemaNames);
        // A collection that is already a list is passed through; anything else is copied into an
        // array.
        return Parse(template, schemaNames as IReadOnlyList<string> ?? schemaNames.ToArray(), out _);
    }

    /// <summary>The compiled form, or throw a <see cref="FormatException"/> carrying every parse problem.</summary>
    public static CompiledLoadFileTemplate Compile(string template, IReadOnlyList<string> schemaNames)
    {
        return TryCompile(template, schemaNames, out CompiledLoadFileTemplate? compiled, out var errors)
            ? compiled
            : throw new FormatException($"Invalid load-file template '{template}': {string.Join(" ", errors)}");
    }

    /// <summary>The non-throwing form of <see cref="Compile"/>: <paramref name="compiled"/> is null and
    /// <paramref name="errors"/> carries the problems when the template doesn't parse.</summary>
    public static bool TryCompile(string template, IReadOnlyList<string> schemaNames, [NotNullWhen(true)] out CompiledLoadFileTemplate? compiled, out IReadOnlyList<string> errors)
    {
        ArgumentNullException.ThrowIfNull(schemaNames);
        errors = Parse(template, schemaNames, out var segments);
        // A null template is compiled as "", so Template is never null.
        compiled = errors.Count == 0 ? new CompiledLoadFileTemplate(template ?? "", segments) : null;
        return compiled != null;
    }

    /// <summary>Parse to segments + errors (empty = success); unknown tokens, malformed tokens and stray braces are errors.</summary>
    private static List<string> Parse(string template, IReadOnlyList<string> schemaNames, out TemplateSegment[] segments)
    {
        // A null template parses like "": no segments and no errors.
        template ??= "";
        var errors = new List<string>();
        var parts = new List<TemplateSegment>();
        var literal = new StringBuilder();
        void FlushLiteral()
        {
            if (literal.Length == 0) return;
            parts.Add(TemplateSegment.Text(literal.ToString()));
            literal.Clear();
        }

        int i = 0;
        while (i < template.Length)
        {
            char c = template[i];
            // Any doubled character sets escape, but only doubled braces act on it; "{{x" yields
            // the literals "{" and "x".
            bool escape = i + 1 < template.Length && template[i + 1] == c;
            if ((c == '{' || c == '}') && escape) { literal.Append(c); i += 2; }
            else if (c == '}') { errors.Add($"Unexpected '}}' at position {i + 1} (write }}}} for a literal brace)."); i++; }
            else if (c == '{')
            {
                // The matching '}' is the first one after the '{', so token bodies can never
                // contain braces.
                int close = template.IndexOf('}', i + 1);
                int nestedOpen = template.IndexOf('{', i + 1);
                // A '{' with no '}' after it, or with another '{' before its '}', is unclosed: in
                // "{A{B}" the first brace is an error, "A" stays literal and "{B}" still parses.
                if (close < 0 || nestedOpen >= 0 && nestedOpen < close)
                {
                    // Positions in messages are 1-based, and only the bad '{' is skipped so
                    // scanning resumes on the next character.
                    errors.Add($"The '{{' at position {i + 1} has no closing '}}' (write {{{{ for a literal brace)."); i++;
                }
                else
                {
                    // The literal is flushed just before a valid token to keep segment order.
                    // After an invalid token the text around it stays in one literal, and the
                    // whole braced body is skipped either way.
                    if (ParseToken(template[(i + 1)..close], schemaNames, errors) is { } token) { FlushLiteral(); parts.Add(token); }
                    i = close + 1;
                }
            }
            else { literal.Append(c); i++; }
        }
        // Picks up literal text after the last token, or the whole template when it has no tokens.
        FlushLiteral();
        segments = parts.ToArray();
        return errors;
    }

    private static TemplateSegment? ParseToken(string body, IReadOnlyList<string> schemaNames, List<string> errors)
    {
        // Only the first colon splits, so a format such as "HH:mm:ss" stays whole in the argument.
        int colon = body.IndexOf(':');
        // Name and argument are trimmed, so "{ BEGDOC : Alt }" resolves like "{BEGDOC:Alt}".
        string name = (colon < 0 ? body : body[..colon]).Trim();
        string? argument = colon < 0 ? null : body[(colon + 1)..].Trim();
        string display = "{" + body + "}";
        if (name.Length == 0) { errors.Add(colon < 0 ? "Empty token {}." : $"Missing token name in {display}."); return null; }
        if (!Tokens.TryGetValue(name, out var token)) { errors.Add($"Unknown token {display}."); return null; }
        // With no colon the token reads the primary numbering and uses no per-token format.
        if (argument == null) return TemplateSegment.Value(token.Kind, TemplateSegment.PrimarySchema);

        // A token that takes a date format never takes a schema, so its argument is only ever
        // checked as a format.
        if (token.TakesFormat)   // a date token's ":<date format>" (only the date tokens reach here)
        {
            if (argument.Length == 0) errors.Add($"Missing date format after ':' in {display}.");
            else if (!MetadataDates.IsValidFormat(argument)) errors.Add($"'{argument}' in {display} isn't a valid date format (e.g. MM/dd/yyyy or yyyy-MM-dd HH:mm:ss).");
            else return TemplateSegment.Value(token.Kind, TemplateSegment.PrimarySchema, argument);
            return null;
        }
        if (!token.TakesSchema) { errors.Add($"{{{name.ToUpperInvariant()}}} doesn't take a schema name (found {display})."); return null; }
        var schema = argument;
        if (schema.Length == 0) { errors.Add($"Missing schema name after ':' in {display}."); return null; }
        // The first schema name that matches after trimming, ignoring case, wins, and its position
        // becomes the SchemaIndex that GetValue uses.
        for (int index = 0; index < schemaNames.Count; index++)
            if (string.Equals(schemaNames[index]?.Trim(), schema, StringComparison.OrdinalIgnoreCase))
                return TemplateSegment.Value(token.Kind, index);
        errors.Add($"Unknown schema '{schema}' in {display}.");
        return null;
    }
}
