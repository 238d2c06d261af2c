/*
 * Validates the text typed when a project is created and turns it into a record that then seeds a
 * new UnitizationProject. In Split & Name mode TryCreate checks only the folder and takes
 * numbering from the default schema. Otherwise it runs the start-number, padding and folder checks
 * and reports the first failure. Each check returns a user-facing message or null, and the parse
 * checks pass out a value only on success.
 */
using System.Globalization;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Persistence;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Editing;

/// <summary>
/// The numbering choices made when a project is created (the New Project sheet, ADR-0015): the page-ID
/// prefix, the start number, the digit count and the output folder. Validation is centralised here so
/// the GUI and any other entry point accept or reject exactly the same input. (ADR-0018)
/// </summary>
public sealed record NewProjectSetup(string Prefix, long StartNumber, int Padding, string OutputFolder, ProjectMode Mode = ProjectMode.Production)
{
    /// <summary>Why the output-folder setting isn't usable yet. Null when the text is an absolute path
    /// (see <see cref="RecoveryCopies.NormalizeFolder"/>). (ADR-0018)</summary>
    internal const string FullPathProblem = "Type the folder's full path, for example D:\\Productions or \\\\server\\share\\Productions.";

    /// <summary>
    /// Upper bound for the start number, checked after parsing. The rejection text shows it as
    /// 999,999,999,999,999.
    /// </summary>
    private const long MaximumStartNumber = 999_999_999_999_999;
    /// <summary>
    /// Largest digit count PaddingProblem accepts; 0 is the smallest.
    /// </summary>
    private const int MaximumPadding = 18;

    /// <summary>The defaults — what a fresh project starts with (ADR-0015 §7), taken from the default numbering schema.</summary>
    public static NewProjectSetup Default(string outputFolder)
    {
        var defaults = NumberingSchema.CreateDefault();
        // A null folder becomes empty, so the record never holds null here.
        return new NewProjectSetup(defaults.Prefix, defaults.StartNumber, defaults.Padding, (outputFolder ?? "").Trim());
    }

    /// <summary>A new project with this setup's numbering on its primary schema and its output folder; a Split &amp; Name
    /// setup also gets Split &amp; Name settings and no text export.</summary>
    public UnitizationProject CreateProject()
    {
        var project = new UnitizationProject();
        NumberingSchema schema = project.PrimarySchema;
        schema.Prefix = Prefix;
        schema.StartNumber = StartNumber;
        schema.Padding = Padding;
        // Trimmed again here because a setup built directly through the constructor skips
        // TryCreate's trimming.
        project.Export.OutputFolder = OutputFolder.Trim();
        if (Mode == ProjectMode.SplitName)
        {
            project.Mode = ProjectMode.SplitName;
            project.Export.SplitName = new SplitNameSettings();
            // Only the Split & Name branch touches mode, settings and text export; a Production
            // setup keeps the new project's own defaults.
            project.Export.ExportText = false;
        }
        return project;
    }

    /// <summary>The first page's ID as these numbering settings would write it. Forgiving
    /// about what's entered: a null prefix is treated as empty.</summary>
    public static string FormatFirstId(string prefix, long startNumber, int padding)
    {
        NumberingSchema schema = NumberingSchema.CreateDefault();
        schema.Prefix = prefix ?? "";
        schema.StartNumber = startNumber;
        schema.Padding = padding;
        // A one-page index whose only page starts a document, so page 0 gets the first ID the
        // schema produces.
        UnitizationIndex index = UnitizationIndex.Build([new PageRecord { Break = BreakType.Document }]);
        return new NumberingResult(schema, index).GetPageId(0);
    }

    public string FirstId => FormatFirstId(Prefix, StartNumber, Padding);

    /// <summary>
    /// Accepts the numbering settings and turns them into a setup, or returns <c>null</c> with
    /// <paramref name="problem"/> saying what to fix. Two rejections are load-bearing: the output folder
    /// must be a full path, and ADR-0013 §4 requires a parseable start number (its reference
    /// implementation silently treated the unparseable as 0, which could number pages backwards).
    /// </summary>
    public static NewProjectSetup? TryCreate(string prefix, string startNumber, string padding, string outputFolder, out string problem, ProjectMode mode = ProjectMode.Production)
    {
        if (mode == ProjectMode.SplitName)
        {
            // Split & Name has no numbering to define: the folder is the one question.
            problem = OutputFolderProblem(outputFolder);
            // The folder comes through Default, which trims it. Prefix, start and padding are the
            // default schema's, and the with-copy changes only Mode.
            return problem is null ? Default(outputFolder) with { Mode = ProjectMode.SplitName } : null;
        }

        string? startProblem = StartNumberProblem(startNumber, out long start);
        string? paddingProblem = PaddingProblem(padding, out int width);
        // Both parses always run, but only one message is returned, in field order: start number,
        // then digit count, then folder. The folder check comes last, so a null folder is reported
        // before outputFolder.Trim() could be reached.
        problem = startProblem ?? paddingProblem ?? OutputFolderProblem(outputFolder);
        return problem is null
            ? new NewProjectSetup(prefix ?? "", start, width, outputFolder.Trim())
            : null;
    }

    // The messages are plain because the New Project sheet (its one client) shows the problem directly under the field.

    private const string NegativeStart = "The start number can't be negative.";
    /// <summary>
    /// Built at type initialization rather than as a const because the number is formatted with
    /// invariant group separators.
    /// </summary>
    private static readonly string TooLargeStart = "The start number can be at most " + MaximumStartNumber.ToString("N0", CultureInfo.InvariantCulture) + ".";

    /// <param name="value">The parsed number when the input is valid; otherwise 0 (do not use it).</param>
    /// <returns>What's wrong with <paramref name="text"/>, or <c>null</c> when it parses.</returns>
    public static string? StartNumberProblem(string? text, out long value)
    {
        value = 0;
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return "Type a start number, such as 1.";

        // Only a leading sign is allowed, so inner spaces, decimals and thousands separators make
        // the parse fail.
        if (!long.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long parsed))
        {
            // Says *what* was wrong, not just that something was: "hello" isn't a count.
            if (!IsWholeNumber(trimmed))
                return "The start number must be a whole number, such as 1.";
            // Digits that didn't parse: 2^63 and above are simply too large.
            return trimmed[0] == '-' ? NegativeStart : TooLargeStart;
        }
        // "-5" parses and stops here. "-99999999999999999999" overflows instead and gets the same
        // message from the branch above, and "hello" gets the whole-number message.
        if (parsed < 0)
            return NegativeStart;
        if (parsed > MaximumStartNumber)
            return TooLargeStart;

        value = parsed;
        return null;
    }

    /// <param name="value">The parsed number when the input is valid; otherwise 0 (do not use it).</param>
    public static string? PaddingProblem(string? text, out int value)
    {
        value = 0;
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return "Type the number of digits, such as 7.";
        // Non-numbers, negatives and widths above MaximumPadding share one message, which already
        // states the allowed range; "19" and "-1" both fail here.
        if (!int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int parsed)
            || parsed < 0 || parsed > MaximumPadding)
            return $"The number of digits must be between 0 (no padding) and {MaximumPadding}.";

        value = parsed;
        return null;
    }

    /// <returns>Why the output folder setting isn't usable yet, or <c>null</c>. Absolute only (<see cref="FullPathProblem"/>).</returns>
    public static string? OutputFolderProblem(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return "Choose an output folder (Browse…).";

        // Whitespace-only input gets the Browse prompt. Anything else must normalise to a folder,
        // or the full-path message is shown.
        return RecoveryCopies.NormalizeFolder(folder) is not null ? null : FullPathProblem;
    }

    /// <summary>A strict whole number: '+'/'-' then digits and nothing else. Exists so the error can say the text isn't one; <c>long.TryParse</c> alone cannot tell "hello" from "99999999999999999999".</summary>
    private static bool IsWholeNumber(string text)
    {
        // Callers pass trimmed, non-empty text, so text[0] is in range.
        int digitsFrom = text[0] is '+' or '-' ? 1 : 0;
        // A lone "+" or "-" has no digits and isn't a whole number.
        if (digitsFrom == text.Length)
            return false;
        for (int i = digitsFrom; i < text.Length; i++)
        {
            // IsAsciiDigit rejects other scripts' digits, so only 0 to 9 count.
            if (!char.IsAsciiDigit(text[i]))
                return false;
        }
        return true;
    }
}
