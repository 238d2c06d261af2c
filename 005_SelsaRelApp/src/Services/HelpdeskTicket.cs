/*
 * Turns a bug-report draft into the helpdesk's JSON request and into a plain-text copy, and reads
 * the ticket id from the helpdesk's reply. The request carries fixed reporter, priority and type
 * values with a clipped title. Its detail is an array of blocks: a level-3 heading and one
 * paragraph per non-blank line for each section, then either bulleted diagnostics or a single
 * no-diagnostics line. Both outputs share SplitLines, so blank lines are dropped the same way;
 * only the JSON is clipped.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelsaRel.App.Services;

/// <summary>
/// One bug report on the way to the helpdesk.
/// </summary>
public sealed record BugReportDraft(
    string Title,
    string WhatHappened,
    string Steps,
    string ReplyEmail,
    bool IncludeDiagnostics);

/// <summary>
/// Files a bug report as a ticket: <see cref="BuildRequestJson" /> builds the request the helpdesk
/// expects and <see cref="TryReadTicketId" /> reads its answer back.
/// </summary>
public static partial class HelpdeskTicket
{
    /// <summary>Every report is a bug; the board files it as one.</summary>
    public const string Type = "bug";

    /// <summary>
    /// Every ticket is filed at this one priority.
    /// </summary>
    public const string Priority = "medium";

    /// <summary>The name every ticket is filed under.</summary>
    public const string ReporterName = "SelsaRel user";

    /// <summary>Longer titles and texts are clipped, ending in an ellipsis.</summary>
    public const int MaxTitleLength = 200;

    /// <summary>
    /// Applied to each section separately in BuildDetail; the plain-text copy is never clipped.
    /// </summary>
    public const int MaxTextLength = 20000;

    /// <summary>
    /// The request body the helpdesk expects: the report as a document of blocks — one heading per
    /// section and one paragraph per line, so the agent's editor shows exactly what was typed.
    /// </summary>
    public static string BuildRequestJson(
        BugReportDraft draft,
        DiagnosticsInfo? diagnostics,
        Func<string>? newBlockId = null
    )
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The title is trimmed before clipping, so a long title ends up as 200 characters plus
        // "…", 201 in all.
        var request = new JsonObject
        {
            ["name"] = ReporterName,
            ["title"] = Clip(draft.Title.Trim(), MaxTitleLength),
            ["detail"] = BuildDetail(draft, diagnostics, newBlockId),
            ["priority"] = Priority,
            ["type"] = Type,
        };
        // A blank reply address leaves the email key out entirely, making the ticket anonymous.
        if (!string.IsNullOrWhiteSpace(draft.ReplyEmail))
            request["email"] = draft.ReplyEmail.Trim();
        return request.ToJsonString();
    }

    /// <summary>The report as blocks — heading and paragraphs per section, one line per diagnostics entry.</summary>
    public static JsonArray BuildDetail(
        BugReportDraft draft,
        DiagnosticsInfo? diagnostics,
        Func<string>? newBlockId = null
    )
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Each block calls id() once, in document order, so a supplied generator can give
        // predictable ids. The default gives a fresh GUID per block.
        Func<string> id = newBlockId ?? (static () => Guid.NewGuid().ToString());
        var blocks = new JsonArray();

        void Section(string heading, string text)
        {
            // Clipping happens before splitting, so line breaks count toward the limit and the cut
            // can fall mid-line. For example, 20,010 characters keep the first 20,000, and "…"
            // ends the last kept line.
            var lines = SplitLines(Clip(text, MaxTextLength));
            // A section that is empty or all whitespace adds neither a heading nor paragraphs.
            if (lines.Count == 0)
                return;
            blocks.Add(Block(id(), "heading", new JsonArray(Text(heading)), level: 3));
            foreach (var line in lines)
                blocks.Add(Block(id(), "paragraph", new JsonArray(Text(line))));
        }

        Section("What happened", draft.WhatHappened);
        Section("Steps to reproduce", draft.Steps);

        // Both the flag and a non-null diagnostics object are needed. If the flag is on but
        // diagnostics is null, the no-diagnostics line is still added.
        if (draft.IncludeDiagnostics && diagnostics is not null)
        {
            blocks.Add(Block(id(), "heading", new JsonArray(Text("Diagnostics")), level: 3));
            // Each pair becomes one bullet: a bold "key: " run followed by the value run. These
            // values are not clipped.
            foreach (var (key, value) in diagnostics.Lines)
                blocks.Add(
                    Block(id(), "bulletListItem", new JsonArray(Text($"{key}: ", bold: true), Text(value)))
                );
        }
        else
        {
            blocks.Add(
                Block(id(), "paragraph", new JsonArray(Text("Sent from SelsaRel without diagnostics.")))
            );
        }

        return blocks;
    }

    /// <summary>
    /// The same report as plain text for the written copy kept on the computer. No JSON — a person
    /// reads this one.
    /// </summary>
    public static string BuildPlainText(BugReportDraft draft, DiagnosticsInfo? diagnostics, DateTimeOffset created)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var text = new StringBuilder();
        text.AppendLine("SelsaRel bug report");
        // Invariant culture keeps the digits and separators the same on every machine; zzz adds
        // the UTC offset.
        text.AppendLine("Written " + created.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture));
        text.AppendLine("File it at " + SupportLinks.Support.AbsoluteUri + " (type: Bug).");
        text.AppendLine();
        text.AppendLine("Title: " + draft.Title.Trim());
        if (!string.IsNullOrWhiteSpace(draft.ReplyEmail))
            text.AppendLine("Reply to: " + draft.ReplyEmail.Trim());

        void Section(string heading, string body)
        {
            var lines = SplitLines(body);
            if (lines.Count == 0)
                return;
            text.AppendLine().AppendLine(heading);
            foreach (var line in lines)
                text.AppendLine(line);
        }

        Section("What happened", draft.WhatHappened);
        Section("Steps to reproduce", draft.Steps);
        // Unlike BuildDetail, the plain copy adds no line when diagnostics are left out.
        if (draft.IncludeDiagnostics && diagnostics is not null)
            Section("Diagnostics", diagnostics.ToText());

        return text.ToString();
    }

    /// <summary>
    /// The created ticket's id out of the response body, e.g. <c>{"success":true,"id":291}</c>;
    /// <c>false</c> when the body is not JSON or has no true success flag, which reads the same as
    /// the server refusing the report.
    /// </summary>
    public static bool TryReadTicketId(string responseBody, out string? ticketId)
    {
        ticketId = null;
        try
        {
            // Invalid JSON throws JsonException, which the catch below turns into false.
            using var json = JsonDocument.Parse(responseBody);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            // Only the JSON literal true counts; a string "true" or the number 1 is treated as a
            // refusal.
            if (
                !json.RootElement.TryGetProperty("success", out var success)
                || success.ValueKind != JsonValueKind.True
            )
                return false;

            // The id is optional: a successful body without one still returns true, with ticketId
            // null. A string id comes back unquoted; any other kind comes back as raw text, so 291
            // becomes "291".
            if (json.RootElement.TryGetProperty("id", out var id))
                ticketId = id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A reply address the helpdesk will accept. Blank is fine — an anonymous ticket — but a typed
    /// address has to have a user, an @ and a domain.
    /// </summary>
    public static bool IsPlausibleEmail(string? email) => string.IsNullOrWhiteSpace(email) || EmailShape().IsMatch(email.Trim());

    private static JsonObject Block(
        string id,
        string type,
        JsonArray content,
        int? level = null
    )
    {
        // Every block gets default colours and left alignment; only headings receive a level.
        var props = new JsonObject
        {
            ["textColor"] = "default",
            ["backgroundColor"] = "default",
            ["textAlignment"] = "left",
        };
        if (level is { } value)
            props["level"] = value;
        // Children is always an empty array, so blocks never nest.
        return new()
        {
            ["id"] = id,
            ["type"] = type,
            ["props"] = props,
            ["content"] = content,
            ["children"] = new JsonArray(),
        };
    }

    /// <summary>
    /// Styles is an empty object unless bold is set.
    /// </summary>
    private static JsonObject Text(string text, bool bold = false) => new()
    {
        ["type"] = "text",
        ["text"] = text,
        ["styles"] = bold ? new JsonObject { ["bold"] = true } : [],
    };

    /// <summary>
    /// Null counts as empty. CRLF and lone CR both become line breaks. Trailing spaces are trimmed
    /// but leading ones are kept, and whitespace-only lines are dropped, so "a \r\n\r\n  b" gives
    /// ["a", "  b"].
    /// </summary>
    private static List<string> SplitLines(string text) => (text ?? "")
        .Replace("\r\n", "\n").Replace('\r', '\n')
        .Split('\n')
        .Select(l => l.TrimEnd())
        .Where(l => l.Trim().Length > 0)
        .ToList();

    /// <summary>
    /// Output can be one character longer than max because of the ellipsis.
    /// </summary>
    private static string Clip(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailShape();
}
