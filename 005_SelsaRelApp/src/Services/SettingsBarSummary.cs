/*
 * Builds the text of the collapsed settings header, and its tooltip and screen-reader name, from
 * either a numbering run or a document-name count. Build turns a numbering result, its schemas and
 * its problems into a SettingsBarSummary, and ForNames does the same for document names with
 * IsNames set. The computed properties then derive every shown string from the stored fields.
 * Family wording comes from DescribeFamily, and the page range comes from PageRange.
 * SplitNameCounts tallies names in the shape ForNames takes.
 */
using System.Text;

using SelsaRel.Core.Numbering;

namespace SelsaRel.App.Services;

/// <summary>What the collapsed work header says about the settings that are in effect, so that the
/// settings which will number a run stay visible even when the settings bar itself is collapsed.</summary>
/// <param name="PrimaryName">The primary numbering set's display name.</param>
/// <param name="PrimaryRange">The run's production range, e.g. "TREE-0000001 – TREE-0000012".</param>
/// <param name="FamilyText">The family rule in effect, in plain words, or "" when there is no family schema.</param>
/// <param name="FamilyDetail">The full description of the family schemes, for the tooltip.</param>
/// <param name="ProblemCount">Problems found while building the plan.</param>
/// <param name="ProblemDetail">The problems, one per line, for the tooltip.</param>
public sealed record SettingsBarSummary(
    string PrimaryName,
    string PrimaryRange,
    string FamilyText,
    string FamilyDetail,
    int ProblemCount,
    string ProblemDetail)
{
    /// <summary>Text for a run that numbers no page.</summary>
    public const string NoPagesRange = "no pages to number";

    /// <summary>The empty state: nothing is summarized yet.</summary>
    public static SettingsBarSummary Empty { get; } = new("", "", "", "", 0, "");

    /// <summary>
    /// Only the Empty instance has an empty PrimaryName: DisplayName never returns "", and ForNames
    /// always puts a count there. So every built summary counts as non-empty.
    /// </summary>
    public bool IsEmpty => PrimaryName.Length == 0;

    /// <summary>False when there is no family scheme in effect.</summary>
    public bool HasFamilies => FamilyText.Length > 0;

    public bool HasProblems => ProblemCount > 0;

    /// <summary>True when this summary describes document names rather than numbering.</summary>
    public bool IsNames { get; init; }

    /// <summary>The names text used in the tooltip when <see cref="IsNames"/> is set.</summary>
    public string NamesDetail { get; init; } = "";

    /// <summary>
    /// For a names summary, PrimaryName holds the count and PrimaryRange the unnamed part, so this
    /// reads, for example, "3 documents · 1 unnamed".
    /// </summary>
    public string PrimaryText => IsEmpty ? "" : PrimaryName + " " + PrimaryRange;

    /// <summary>
    /// Negative counts show nothing, as zero does. Larger counts are grouped by the current
    /// culture, so 1234 becomes "1,234 problems" under an English culture.
    /// </summary>
    public string ProblemText => ProblemCount switch
    {
        <= 0 => "",
        1 => "1 problem",
        _ => ProblemCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " problems",
    };

    /// <summary>Everything the collapsed header may elide, top to bottom: the primary run, the family
    /// rule in effect, and any problems.</summary>
    public string ToolTip
    {
        get
        {
            // Empty shows only the hint. Non-empty summaries show the same hint after a blank line
            // at the end.
            if (IsEmpty)
                return "Click, or press F6, to open the whole settings bar.";
            StringBuilder text = new();
            // A names summary never has families, because ForNames passes "" as FamilyText, so
            // only problems can follow its names line.
            if (IsNames)
                text.Append("Names: ").Append(NamesDetail).Append('\n');
            else
                text.Append(PrimaryName).Append(" (primary set): ").Append(PrimaryRange).Append('\n');
            if (HasFamilies)
                text.Append(FamilyDetail).Append('\n');
            if (HasProblems)
                text.Append(ProblemText).Append(":\n").Append(ProblemDetail).Append('\n');
            text.Append('\n').Append("Click, or press F6, to open the whole settings bar.");
            return text.ToString();
        }
    }

    /// <summary>One sentence for a screen reader: the header's texts joined in the order they are shown.</summary>
    public string AutomationName
    {
        get
        {
            // The parts are in the header's own order: run, family, problems. With nothing to say,
            // the name is just "Settings bar, collapsed".
            List<string> parts = new(capacity: 3);
            if (!IsEmpty)
                parts.Add(PrimaryText);
            if (HasFamilies)
                parts.Add(FamilyText);
            if (HasProblems)
                parts.Add(ProblemText);
            return parts.Count == 0 ? "Settings bar, collapsed" : "Settings bar, collapsed: " + string.Join("; ", parts);
        }
    }

    /// <summary>
    /// Builds the summary from a numbering result, the active schemas and the problems found. The
    /// first family-level schema gives the header text; further ones are counted.
    /// </summary>
    public static SettingsBarSummary Build(NumberingResult primary, IEnumerable<NumberingSchema> schemas, IEnumerable<string> problems)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(schemas);
        ArgumentNullException.ThrowIfNull(problems);
        // Null schemas and non-family levels are dropped, and the order of schemas is kept, so
        // "first" means the first family schema as given.
        List<NumberingSchema> families = schemas.Where(s => s is not null && s.Level == NumberingLevel.Family).ToList();
        string familyText = "";
        string familyDetail = "";
        if (families.Count > 0)
        {
            (string family, string detail) = DescribeFamily(families[0]);
            // With three family schemas the short text is the first one's form plus " +2". The
            // tooltip detail instead lists all three, one per line.
            familyText = family + (families.Count > 1 ? " +" + (families.Count - 1).ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "");
            familyDetail = string.Join("\n", families.Select(f => DescribeFamily(f).Item2));
        }
        // Blank or whitespace-only problems are left out of both the count and the tooltip list.
        List<string> problemLines = problems.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return new SettingsBarSummary(
            DisplayName(primary.Schema),
            PageRange(primary),
            familyText,
            familyDetail,
            problemLines.Count,
            string.Join("\n", problemLines));
    }

    /// <summary>
    /// Summary text for document names rather than numbering: <paramref name="documents"/> is the
    /// document count, <paramref name="unnamed"/> how many have no typed name, <paramref name="renamed"/>
    /// how many were renamed to stay unique.
    /// </summary>
    public static SettingsBarSummary ForNames(int documents, int unnamed, int renamed, IEnumerable<string> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);
        // For example, documents 1, unnamed 0, renamed 2 gives "1 document", "· all named" and the
        // detail "1 document, all named, 2 renamed to stay unique". A renamed count of 0 or less
        // adds nothing.
        string countText = Number(documents) + (documents == 1 ? " document" : " documents");
        string unnamedText = unnamed == 0 ? "· all named" : "· " + Number(unnamed) + " unnamed";
        string namesDetail = countText + ", " + (unnamed == 0 ? "all named" : Number(unnamed) + " unnamed")
            + (renamed > 0 ? ", " + Number(renamed) + " renamed to stay unique" : "");
        List<string> problemLines = problems.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return new SettingsBarSummary(
            countText,
            unnamedText,
            "",
            "",
            problemLines.Count,
            string.Join("\n", problemLines))
        {
            IsNames = true,
            NamesDetail = namesDetail,
        };
    }

    public static string PageRange(NumberingResult numbering)
    {
        ArgumentNullException.ThrowIfNull(numbering);
        SelsaRel.Core.Unitization.UnitizationIndex index = numbering.Index;
        // A run with no included pages asks for no page id.
        if (index.IncludedPageCount <= 0)
            return NoPagesRange;
        // When TryGet yields null for an end page, an ellipsis is shown in its place. Page ids are
        // taken at the first and last production ordinals, not the first and last source pages.
        string first = NumberingChecks.TryGet(() => numbering.GetPageId(index.PageAtProductionOrdinal(0))) ?? "…";
        string last = NumberingChecks.TryGet(() => numbering.GetPageId(index.PageAtProductionOrdinal(index.IncludedPageCount - 1))) ?? "…";
        // A one-page run, or a run whose ends share an id, shows the single id with no dash.
        return first == last ? first : first + " – " + last;
    }

    public static string DisplayName(NumberingSchema schema) =>
        string.IsNullOrWhiteSpace(schema.Name) ? "(unnamed set)" : schema.Name.Trim();

    /// <summary>
    /// One family scheme in the header's own words: a short form and a full description.
    /// </summary>
    public static (string Family, string Detail) DescribeFamily(NumberingSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        string name = DisplayName(schema);
        string separator = schema.AttachmentSeparator;
        // For example, separator "_" and padding 3 give "_000", "_001" and "_002". With a padding
        // of zero or less the numbers are not padded: "_0", "_1".
        string parent = separator + Pad(0, schema.AttachmentPadding);
        string attachment1 = separator + Pad(1, schema.AttachmentPadding);
        string attachment2 = separator + Pad(2, schema.AttachmentPadding);
        // SuffixParent decides whether the parent carries a suffix of its own. Example: "Set:
        // parent _000 + _001" with SuffixParent, and "Set: parent + _001" without it.
        string family = schema.SuffixParent ? $"{name}: parent {parent} + {attachment1}" : name + ": parent + " + attachment1;
        string detail = name + ": family numbering, " +
            (schema.FamilyBase == FamilyBase.FirstPageBates
                ? "each family on its parent's page Bates number"
                : "each family gets the next number") +
            (schema.SuffixParent
                ? $"; the parent gets {parent}, its attachments {attachment1}, {attachment2}…"
                : $"; attachments get {attachment1}, {attachment2}… after the parent's id") + ".";
        return (family, detail);
    }

    private static string Number(long value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The invariant culture keeps digits unformatted, so padding never meets a group separator.
    /// </summary>
    private static string Pad(long number, int digits) => number.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(Math.Max(0, digits), '0');
}

/// <summary>
/// How many documents there are, how many have no typed name, and how many were renamed to stay unique.
/// </summary>
public readonly record struct SplitNameCounts(int Documents, int Unnamed, int Renamed)
{
    /// <summary>
    /// Counts are taken in one pass. A name that is both untyped and adjusted is counted in both
    /// Unnamed and Renamed, so the two may add up to more than Documents.
    /// </summary>
    public static SplitNameCounts From(IReadOnlyList<DocumentName> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        int unnamed = 0;
        int renamed = 0;
        foreach (DocumentName name in names)
        {
            if (!name.IsTyped)
                unnamed++;
            if (name.WasAdjusted)
                renamed++;
        }
        return new SplitNameCounts(names.Count, unnamed, renamed);
    }
}
