/*
 * Turns the current project session into the settings bar's content and its collapsed summary.
 * Update calls Build, which sends split-name projects to BuildSplitName and builds every other
 * project as a numbering section plus an export section. Each numbering set gets one
 * NumberingResult, with the primary set first, and SchemaPills turns it into the set's pills: its
 * description, then DescribeLevel, DescribeRelationships, the stamp and the SchemaProblems checks.
 * The export section comes from FilePills, LoadFilePill and TextOcrPills. Pills in the Problem
 * category are gathered from the finished sections into the summary. Sections and Summary are the
 * only state, and Update replaces them only when the new content differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Controls;
using SelsaRel.App.Dialogs;
using SelsaRel.App.Services;
using SelsaRel.Core.Model;
using SelsaRel.Core.Export;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;
using SelsaRel.Core.Editing;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// Everything the thin settings bar (<see cref="Controls.SettingsBar"/>) shows above the workspace: one section of pill
/// groups for numbering and one for production, recomputed whenever the session's data changes.
/// </summary>
public sealed partial class SettingsBarViewModel : ObservableObject
{
    /// <summary>
    /// The endorsement pill names at most this many endorsements and counts the rest. For example,
    /// four enabled endorsements show two and then " +2".
    /// </summary>
    private const int MaxEndorsementsShown = 2;
    /// <summary>
    /// Shorten keeps endorsement text within this many characters, ellipsis included: longer text
    /// keeps its first 23 characters plus "…".
    /// </summary>
    private const int MaxEndorsementTextLength = 24;

    /// <summary>The numbering section's header label and automation name.</summary>
    public const string NumberingSectionName = "Numbering";

    /// <summary>The production section's header label and automation name.</summary>
    public const string ExportSectionName = "Export";

    /// <summary>The production section's group of produced files.</summary>
    public const string FilesGroupName = "Files";
    /// <summary>The load-file group's automation name.</summary>
    public const string LoadFilesGroupName = "Load files";

    /// <summary>The production section's text and OCR group.</summary>
    public const string TextOcrGroupName = "Text and OCR";

    /// <summary>The split-name section's header label and automation name.</summary>
    public const string NamesSectionName = "Names";

    /// <summary>The split-name section's group (the documents and their names).</summary>
    public const string NamesGroupName = "Document names";

    /// <summary>The split-name export section's group of outputs.</summary>
    public const string OutputsGroupName = "Outputs";

    /// <summary>The split-name export section's group for where outputs go.</summary>
    public const string FoldersGroupName = "Folders";

    /// <summary>
    /// One shared empty list. The constructor, Clear and Update's failure path all assign it, and
    /// the code tests emptiness by Count, not by identity.
    /// </summary>
    private static readonly IReadOnlyList<SettingsBarSection> NoSections = [];

    /// <summary>Starts with an empty bar.</summary>
    public SettingsBarViewModel()
    {
        // Both properties are non-null from construction on, so Update can read Sections.Count and
        // compare Summary with no null checks.
        Sections = NoSections;
        Summary = SettingsBarSummary.Empty;
    }

    /// <summary>The numbering section ("Numbering", one group per schema) followed by the production section
    /// ("Export").</summary>
    [ObservableProperty]
    public partial IReadOnlyList<SettingsBarSection> Sections { get; private set; }

    /// <summary>What the collapsed bar shows: the primary set's ids and document and problem counts.</summary>
    [ObservableProperty]
    public partial SettingsBarSummary Summary { get; private set; }

    /// <summary>Recomputes the content; on a failure the bar is emptied, so it never takes the window down.</summary>
    public void Update(ProjectSession session, WorkerPoolService workers)
    {
        // Declared before the try so that both the success path and the catch assign them, and the
        // comparisons below see one result either way.
        IReadOnlyList<SettingsBarSection> sections;
        SettingsBarSummary summary;
        try
        {
            (sections, summary) = Build(session, workers);
        }
        catch (Exception ex)
        {
            // The settings bar must never take the editing window down: show the bare summary and keep the window.
            AppLog.Warn("The settings bar couldn't be built", ex);
            sections = NoSections;
            summary = SettingsBarSummary.Empty;
        }

        // Summary is assigned only when the new summary compares unequal to the current one under
        // SettingsBarSummary's != operator.
        if (summary != Summary)
        {
            Summary = summary;
        }

        // Build always returns a new list, so a reference check would always see a change. Instead
        // the sections are compared pair by pair with SameAs. When the counts match and every pair
        // matches, the old list stays in place, and the bar sees no new Sections value for an
        // update that changed nothing it shows.
        if (sections.Count == Sections.Count && sections.Zip(Sections).All(p => p.First.SameAs(p.Second)))
        {
            return;
        }

        // Reached only when the count differs or at least one section differs from the one it
        // replaces.
        Sections = sections;
    }

    /// <summary>Hides the bar again (nothing is loaded, or the window is closing).</summary>
    public void Clear()
    {
        // Assigns only when something is shown, so clearing an already empty bar changes nothing.
        // The summary is checked the same way through IsEmpty.
        if (Sections.Count > 0)
        {
            Sections = NoSections;
        }

        if (!Summary.IsEmpty)
        {
            Summary = SettingsBarSummary.Empty;
        }
    }

    /// <summary>
    /// Builds both sections and the summary in one pass. Any exception thrown here or in the
    /// helpers it calls reaches Update's catch, which shows an empty bar.
    /// </summary>
    private static (IReadOnlyList<SettingsBarSection> Sections, SettingsBarSummary Summary) Build(
        ProjectSession session,
        WorkerPoolService workers)
    {
        UnitizationProject project = session.Project;
        // Split-name projects get their own sections and summary. None of the schema pills below
        // are built for them.
        if (project.Mode == ProjectMode.SplitName)
        {
            return BuildSplitName(session, workers);
        }

        UnitizationIndex index = session.Index;
        // The primary set leads the numbering section and drives the summary.
        NumberingSchema primary = project.PrimarySchema;
        // File-name sets need per-document names and titles; compute once and share (null when no set names its
        // documents after their files).
        NamingContext? naming = project.Schemas.Any(s => s.Level == NumberingLevel.SourceName)
            ? TryCreateNaming(project)
            : null;
        // Sized for one group per numbering set.
        var groups = new List<SettingsPillGroup>(project.Schemas.Count);
        NumberingResult? primaryNumbering = null;
        // The key is 0 for the primary set and 1 for the others, and OrderBy is a stable sort, so
        // the other sets keep their project order. For example, sets A, B (primary) and C come out
        // as B, A, C.
        foreach (NumberingSchema schema in project.Schemas.OrderBy(s => !ReferenceEquals(s, primary) ? 1 : 0))
        {
            // Every set is numbered over the same index and the same shared naming context, which
            // is null when no set uses file names or the names couldn't be read.
            var numbering = new NumberingResult(schema, index, naming);
            bool isPrimary = ReferenceEquals(schema, primary);
            if (isPrimary)
            {
                primaryNumbering = numbering;
            }

            // The group label is built the same way as the set pill's automation name in
            // SchemaPills: "Numbering set " plus the name, and ", primary" for the primary set.
            groups.Add(new SettingsPillGroup(
                "Numbering set " + DisplayName(schema) + (isPrimary ? ", primary" : ""),
                SchemaPills(schema, numbering, isPrimary)));
        }

        // Two sections in fixed order. Only the export section, the second, has the divider before
        // it and the export action.
        var sections = new[]
        {
            new SettingsBarSection(NumberingSectionName, "NUMBERING", groups, showDivider: false),
            new SettingsBarSection(
                ExportSectionName,
                "EXPORT",
                ExportGroups(project.Export, workers),
                showDivider: true, hasExportAction: true),
        };

        // Problems are found by pill category, not by a separate check. Any pill added anywhere
        // with PillCategory.Problem counts in the summary, and each is reported by its automation
        // name.
        IEnumerable<string> problems = sections
            .SelectMany(s => s.Groups)
            .SelectMany(g => g.Pills)
            .Where(p => p.Category == PillCategory.Problem)
            .Select(p => p.AutomationName);
        // If the primary set isn't among project.Schemas, the loop never sets primaryNumbering, so
        // the summary gets a fresh result for the primary computed the same way.
        SettingsBarSummary summary = SettingsBarSummary.Build(primaryNumbering ?? new NumberingResult(primary, index, naming), project.Schemas, problems);

        return (sections, summary);
    }

    /// <summary>The split-name project's bar: the names section (what the documents are named and any problems with
    /// the rule) and the export section (the outputs, their folders and the text).</summary>
    private static (IReadOnlyList<SettingsBarSection>, SettingsBarSummary)
        BuildSplitName(ProjectSession session, WorkerPoolService workers)
    {
        // The counts come from the Core naming that decides what each document would be called, so
        // the bar describes the export's own result.
        UnitizationProject project = session.Project;
        // The naming itself, from Core: the bar describes what the documents would be named.
        SplitNameCounts counts = SplitNameCounts.From(SplitNaming.Resolve(project, session.Index));

        // Section 1 - NAMES: the documents and their names.
        ExportSettings export = project.Export;
        // With no split-name settings stored, the default settings object supplies the output and
        // folder choices.
        SplitNameSettings split = export.SplitName ?? new SplitNameSettings();
        // The first chip is an Output pill with the Units icon and later chips are Numbering
        // pills. A warning chip becomes a Problem pill whatever its position, so it is counted in
        // the summary's problems.
        var documentPills = SplitNameText.NameChips(counts)
            .Select((chip, i) => SplitNamePill(
                chip,
                chip.IsWarning ? PillCategory.Problem : i == 0 ? PillCategory.Output : PillCategory.Numbering,
                i == 0 ? UrIconKind.Units : null))
            .ToList();

        // Section 2 - EXPORT: the outputs, where they go and the text, each clicking through to the export settings.
        var outputPills = SplitNameText.OutputChips(split, export.OutputFolder, SplitNameOutputBasis.Of(project))
            .Select(chip => SplitNamePill(chip, PillCategory.Output, UrIconKind.Export))
            .ToList();
        // With no output chosen there is nothing to export. An explicit problem pill takes the
        // place of the empty group, and it opens the export settings like every pill in this
        // layout.
        if (outputPills.Count == 0)
        {
            outputPills.Add(new SettingsPill(
                PillCategory.Problem,
                "No output chosen",
                "Choose at least one output: a PDF per document, a combined PDF or a portfolio.",
                "Problem: no output chosen",
                ProductionSettingsTab.Output,
                Icon: UrIconKind.Fault,
                OpensExportSettings: true));
        }

        // Passing splitName: true makes the message point at Export settings and makes the pill
        // open them, matching the other pills in this layout.
        SettingsPill? outputFolderProblem = OutputFolderProblem(export, splitName: true);
        if (outputFolderProblem is not null)
        {
            outputPills.Add(outputFolderProblem);
        }

        // The folder chip text depends only on the layout setting.
        List<SettingsPill> folderPills = [SplitNamePill(SplitNameText.FoldersChip(split.Layout), PillCategory.Output, glyph: "\uE8B7")];

        // The text outputs, with the OCR problem last.
        OcrSettings ocr = export.Ocr ?? new OcrSettings();
        // Room for the text pill and the optional OCR problem, which goes last.
        var textPills = new List<SettingsPill>(2) { SplitNamePill(SplitNameText.TextChip(export.ExportText, ocr.Source), PillCategory.TextOcr, glyph: "\uE8FE") };
        SettingsPill? splitOcrProblem = OcrProblem(export, workers);
        if (splitOcrProblem is not null)
        {
            // OcrProblem leaves OpensExportSettings at its default, so the record is copied with
            // that flag on, because every pill in this layout opens the export settings.
            textPills.Add(splitOcrProblem with { OpensExportSettings = true });
        }

        // The same two-section shape as the numbering layout, but the first section is about names
        // and the export section has three groups in fixed order.
        var sections = new[]
        {
            new SettingsBarSection(
                NamesSectionName,
                "NAMES",
                [new SettingsPillGroup(NamesGroupName, documentPills)],
                showDivider: false),
            new SettingsBarSection(
                ExportSectionName,
                "EXPORT",
                [
                    new SettingsPillGroup(OutputsGroupName, outputPills),
                    new SettingsPillGroup(FoldersGroupName, folderPills),
                    new SettingsPillGroup(TextOcrGroupName, textPills),
                ],
                showDivider: true, hasExportAction: true),
        };

        // Gathered from the finished pills exactly as in Build, so warning name chips and output
        // problems both count.
        IEnumerable<string> problems = sections
            .SelectMany(s => s.Groups)
            .SelectMany(g => g.Pills)
            .Where(p => p.Category == PillCategory.Problem)
            .Select(p => p.AutomationName);
        // The summary is built from the name counts, not from any numbering set, because documents
        // here are named rather than numbered.
        return (sections, SettingsBarSummary.ForNames(counts.Documents, counts.Unnamed, counts.Renamed, problems));
    }

    /// <summary>A split-name pill from its shared chip text; every one opens the export settings.</summary>
    private static SettingsPill SplitNamePill(
        SplitNameChip chip,
        PillCategory category,
        UrIconKind? icon = null,
        string glyph = "”")
        => new(
            category,
            chip.Text,
            chip.ToolTip,
            chip.AutomationName,
            ProductionSettingsTab.Output,
            Icon: icon,
            Glyph: glyph,
            IsMuted: chip.IsMuted,
            OpensExportSettings: true);

    /// <summary>
    /// The pills keep a fixed order: set, id range, level, relationships and stamp, then any
    /// problems. All of them open the Numbering tab with this schema's id.
    /// </summary>
    private static List<SettingsPill> SchemaPills(NumberingSchema schema, NumberingResult numbering, bool isPrimary)
    {
        // Taken from the numbering result, so the counts in the range tooltip describe the index
        // that was actually numbered.
        UnitizationIndex index = numbering.Index;
        string id = schema.Id;
        string name = DisplayName(schema);
        // Only the primary set's pill is Active. In the other tooltip the doubled braces print
        // literal braces, so a set named X reads {BEGDOC:X} and {BEGATTACH:X}.
        var pills = new List<SettingsPill>(8)
        {
            new(
                PillCategory.NumberingSet,
                name,
                isPrimary
                    ? $"{name} is the primary numbering set: its ids name the produced files, key the Opticon file and show in the lists and the viewer."
                    : $"{name} is a further numbering set: load-file fields use it as {{BEGDOC:{name}}}, {{BEGATTACH:{name}}} and so on.",
                "Numbering set " + name + (isPrimary ? ", primary" : ""),
                ProductionSettingsTab.Numbering,
                id,
                Icon: UrIconKind.Bates,
                Glyph: "”",
                IsPrimary: isPrimary),
        };

        // The same page-range text that the collapsed summary uses, so the two never disagree.
        string range = SettingsBarSummary.PageRange(numbering);
        pills.Add(new SettingsPill(
            PillCategory.Numbering,
            range,
            $"{name}: page ids {range}, over {Count(index.IncludedPageCount, "numbered page", "numbered pages")} in {Count(index.Documents.Count, "document", "documents")}.",
            name + " ids " + range,
            ProductionSettingsTab.Numbering,
            id));

        (string styleText, string styleTooltip) = DescribeLevel(schema, numbering);
        // The tooltip and the automation name both carry the set name, because several sets can
        // show identical level text.
        pills.Add(new SettingsPill(
            PillCategory.Numbering,
            styleText,
            name + ": " + styleTooltip,
            name + " level: " + styleText,
            ProductionSettingsTab.Numbering,
            id));

        (string relationshipText, string relationshipTooltip) = DescribeRelationships(schema);
        // The Family icon marks the relationship pill apart from the plain numbering pills around
        // it.
        pills.Add(new SettingsPill(
            PillCategory.Relationship,
            relationshipText,
            name + ": " + relationshipTooltip,
            name + " relationships: " + relationshipText,
            ProductionSettingsTab.Numbering,
            id,
            Icon: UrIconKind.Family));

        // A disabled stamp gives a muted pill. An enabled one shows the position's abbreviation,
        // with the full label and the font details in the tooltip.
        StampSettings stamp = schema.Stamp;
        // The "0.#" format drops an empty decimal: a size of 12 shows "12 pt" and 10.5 shows "10.5
        // pt".
        pills.Add(!stamp.Enabled
            ? new SettingsPill(
                PillCategory.Numbering,
                "No stamp",
                $"{name} isn't stamped on the produced pages.",
                name + " not stamped",
                ProductionSettingsTab.Numbering,
                id,
                IsMuted: true)
            : new SettingsPill(
                PillCategory.Numbering,
                "Stamp " + Choices.Abbreviation(stamp.Position),
                $"{name} is stamped {Choices.Label(stamp.Position).ToLowerInvariant()} on every produced page: {stamp.FontSize.ToString("0.#")} pt" + (stamp.Bold ? " bold" : "") + $", {stamp.Color}" + (stamp.WhiteBackground ? ", on a white box." : "."),
                name + " stamp " + Choices.Label(stamp.Position),
                ProductionSettingsTab.Numbering,
                id));

        // Problems always come after the descriptive pills. SchemaProblems is lazy, so its checks
        // run here as AddRange enumerates it.
        pills.AddRange(SchemaProblems(schema, numbering, name, isPrimary));
        return pills;
    }

    /// <summary>
    /// Returns the short pill text and its tooltip for the set's level. Unknown levels fall through
    /// to the enum name.
    /// </summary>
    private static (string Text, string Tooltip) DescribeLevel(NumberingSchema schema, NumberingResult numbering)
    {
        switch (schema.Level)
        {
            case NumberingLevel.Page:
            {
                return ("Page Bates", "every produced page gets the next number (classic Bates); a document's id is its first page's.");
            }
            case NumberingLevel.Document:
            {
                if (!schema.IncludePageSuffix)
                {
                    return ("Document, no page suffix", "every document gets the next number; its pages share the document's id.");
                }

                // Shows the first page suffix. With separator "_", start 1 and 4 page digits the
                // pill reads "Document + _0001".
                return (
                    "Document + " + schema.PageSeparator + Pad(schema.PageStartNumber, schema.PagePadding),
                    "every document gets the next number, and its pages add a page suffix.");
            }

            case NumberingLevel.Family:
            {
                // Attachments start at 1 and a suffixed parent gets 0. With separator "." and 3
                // digits these are ".001" and ".000".
                string attachmentStyle = schema.AttachmentSeparator + Pad(1, schema.AttachmentPadding);
                string parentStyle = schema.AttachmentSeparator + Pad(0, schema.AttachmentPadding);
                // The switch covers all four combinations of page-Bates base and parent suffix, so
                // every family set gets one of these four texts.
                string style = (schema.FamilyBase == FamilyBase.FirstPageBates, schema.SuffixParent) switch
                {
                    (true, true) => "Family, base = page Bates, parent " + parentStyle,
                    (true, false) => "Family " + attachmentStyle + ", base = page Bates",
                    (false, true) => "Family, parent " + parentStyle,
                    (false, false) => "Family " + attachmentStyle,
                };
                string tooltip = (schema.FamilyBase == FamilyBase.FirstPageBates
                        ? "every family is numbered with its parent's page Bates number, so ids line up with a page-level set using the same prefix"
                        : "every family gets the next number")
                    + (schema.SuffixParent
                        ? $"; the parent gets {parentStyle} and its attachments {attachmentStyle}, " + schema.AttachmentSeparator + Pad(2, schema.AttachmentPadding) + "…"
                        : $"; the parent has the plain number and its attachments get {attachmentStyle}, " + schema.AttachmentSeparator + Pad(2, schema.AttachmentPadding) + "…")
                    + (schema.IncludePageSuffix ? ", and pages add a page suffix." : ".");
                return (style, tooltip);
            }

            case NumberingLevel.SourceName:
            {
                // When there are documents, the first document's real id is the sample. If TryGet
                // yields null, or the index is empty, an illustrative name from SampleName is used
                // instead.
                string sample = numbering.Index.Documents.Count > 0
                    ? NumberingChecks.TryGet(() => numbering.GetDocId(0)) ?? SampleName(schema)
                    : SampleName(schema);
                string style = schema.NameStyle switch
                {
                    SourceNameStyle.FileTitle => "File name + title: " + sample,
                    SourceNameStyle.Custom => "File name (template): " + sample,
                    _ => "File name: " + sample,
                };
                string tooltip = "documents are named after their source PDF instead of numbered: " + schema.NameStyle switch
                {
                    SourceNameStyle.FileTitle => "the file name and the document's title (from its bookmark or Edit › Document title), e.g. Contract" + schema.TitleSeparator + "Exhibit A.",
                    SourceNameStyle.Custom => "the template " + schema.NameTemplate + ".",
                    _ => $"a PDF that stays one document keeps its name; split ones get Contract{schema.NameSeparator}{Pad(1, schema.NamePadding)}, Contract{schema.NameSeparator}{Pad(2, schema.NamePadding)}….",
                };
                return (style, tooltip);
            }

            default:
                // Levels not handled above show their enum name, so a new level still gets a
                // readable pill.
                return (schema.Level.ToString(), schema.Level.ToString() + " level.");
        }
    }

    /// <summary>How a schema's ids relate families: the BEGATTACH range and (for attachments) how its ids spell.</summary>
    private static (string Text, string Tooltip) DescribeRelationships(NumberingSchema schema)
    {
        // The wording for standalone documents depends only on BlankAttachRangeForStandalone. The
        // short note goes on the pill text and the full sentence ends every tooltip.
        string standaloneSentence = schema.BlankAttachRangeForStandalone
            ? " BEGATTACH/ENDATTACH are left blank for documents without attachments."
            : " Documents without attachments get their own range as BEGATTACH/ENDATTACH.";
        string standaloneNote = schema.BlankAttachRangeForStandalone ? " · blank for standalone" : "";
        switch (schema.Level)
        {
            case NumberingLevel.Family:
            {
                string attachmentStyle = schema.AttachmentSeparator + Pad(1, schema.AttachmentPadding);
                return (
                    "Attachments: parent + " + attachmentStyle + standaloneNote,
                    $"an attachment's id is its parent's plus {attachmentStyle}, {schema.AttachmentSeparator}{Pad(2, schema.AttachmentPadding)}…; "
                        + "BEGATTACH–ENDATTACH span the family, and PARENTID/ATTACHIDS link parent and attachments."
                        + standaloneSentence);
            }

            case NumberingLevel.SourceName:
            {
                if (schema.NameAttachments == SourceNameAttachments.ParentSuffix)
                {
                    string nameStyle = schema.NameSeparator + Pad(1, schema.NamePadding);
                    return (
                        "Attachments: parent + " + nameStyle + standaloneNote,
                        "an attachment is named after its parent plus " + nameStyle + "; BEGATTACH–ENDATTACH span the family." + standaloneSentence);
                }

                return (
                    "Attachments: in sequence" + standaloneNote,
                    "attachments are named in their PDF's sequence like any other document; BEGATTACH–ENDATTACH span the family." + standaloneSentence);
            }

            default:
                return ("BEGATTACH range" + standaloneNote, "BEGATTACH–ENDATTACH span each family (parent and attachments), and PARENTID/ATTACHIDS link them." + standaloneSentence);
        }
    }

    /// <summary>
    /// Returns an example of an id that isn't a valid file name, or null when there is none to
    /// show.
    /// </summary>
    private static string? InvalidFileName(NumberingSchema schema, NumberingResult numbering)
    {
        // A file-name set's ids carry the document's source file name, which can contain anything (illegal characters
        // and trailing dots included), so it's checked whatever the settings are.
        if (schema.Level == NumberingLevel.SourceName)
        {
            return NumberingChecks.FirstInvalidFileName(numbering);
        }

        // Everything but the sequence number is decoration; unless it has an invalid character of its own no doc id
        // can be an invalid file name, so there's nothing to look for.
        string decoration = schema.Prefix + schema.Suffix
            + (schema.Level == NumberingLevel.Page ? "" : schema.PageSeparator)
            + (schema.Level == NumberingLevel.Family ? schema.AttachmentSeparator : "");
        if (!NumberingChecks.HasInvalidFileNameChars(decoration))
        {
            return null;
        }

        // The first document's BEGDOC serves as the example. The decoration itself is shown when
        // the index is empty or the id can't be produced.
        return numbering.Index.Documents.Count > 0
            ? NumberingChecks.TryGet(() => numbering.GetBegDoc(0)) ?? decoration
            : decoration;
    }

    /// <summary>
    /// The three production groups in fixed order: files, load files, then text and OCR.
    /// </summary>
    private static SettingsPillGroup[] ExportGroups(ExportSettings export, WorkerPoolService workers)
        => [new SettingsPillGroup(FilesGroupName, FilePills(export)), new SettingsPillGroup(LoadFilesGroupName, [LoadFilePill(export)]), new SettingsPillGroup(TextOcrGroupName, TextOcrPills(export, workers))];

    /// <summary>The Files group: what's produced and where, and any metadata/endorsement choices (each clicking
    /// through to its tab), plus the output-folder problem if there is one.</summary>
    private static List<SettingsPill> FilePills(ExportSettings export)
    {
        // Room for the output pill, a folder problem, the metadata pill and the endorsements.
        var filePills = new List<SettingsPill>(4);
        bool perPage = export.PdfMode == PdfOutputMode.PerPage;
        // A null folder counts as empty, and the text is trimmed so that a folder of only spaces
        // reads as missing.
        string folder = (export.OutputFolder ?? "").Trim();
        // The tooltip shows where the images go. For example, folder D:\Out with volume VOL001 and
        // images folder IMAGES gives D:\Out\VOL001\IMAGES. With no folder set, the text "<output
        // folder>" stands in its place.
        filePills.Add(new SettingsPill(
            PillCategory.Output,
            perPage ? "PDF per page" : "PDF per doc",
            (perPage
                    ? "One single-page PDF per produced page, named by its page id"
                    : "One PDF per document, named by its BEGDOC (a file-name primary set: the document's name)")
                + $", in {(folder.Length > 0 ? folder : "<output folder>")}{Path.DirectorySeparatorChar}{export.VolumeName}"
                + $"{Path.DirectorySeparatorChar}{export.ImagesFolderName}.",
            perPage ? "One PDF per page" : "One PDF per document",
            ProductionSettingsTab.Output,
            Icon: UrIconKind.Export));

        // Called without splitName, so the message points at the Output tab and the pill doesn't
        // open the export settings.
        SettingsPill? folderProblem = OutputFolderProblem(export);
        if (folderProblem is not null)
        {
            filePills.Add(folderProblem);
        }

        // With no metadata settings stored, the defaults decide the pill.
        MetadataSettings metadata = export.Metadata ?? new MetadataSettings();
        // Retained metadata with XMP and copied file dates reads "Metadata: retained + XMP · file
        // dates". The XMP choice is shown only while metadata is retained.
        string metadataText = metadata.RetainSourceMetadata
            ? "Metadata: retained" + (metadata.IncludeXmp ? " + XMP" : "")
            : "Metadata: scrubbed";
        if (metadata.CopyFileDates)
        {
            metadataText += " · file dates";
        }

        filePills.Add(new SettingsPill(
            PillCategory.Output,
            metadataText,
            (metadata.RetainSourceMetadata
                    ? "Produced PDFs keep their source PDF's metadata (title, author, subject, keywords, dates and custom fields"
                        + (metadata.IncludeXmp ? ", plus the XMP packet" : "; not the XMP packet")
                        + "), as close to native as possible; split documents all inherit their source's."
                    : "Produced PDFs carry no metadata at all (scrubbed).")
                + (metadata.CopyFileDates ? " Files get their source file's created and modified dates." : ""),
            metadataText,
            ProductionSettingsTab.Metadata,
            Icon: UrIconKind.Export));

        // The endorsement pill is left out entirely while no endorsement is enabled.
        SettingsPill? endorsements = EndorsementPill(export);
        if (endorsements is not null)
        {
            filePills.Add(endorsements);
        }

        return filePills;
    }

    /// <summary>The Text and OCR group: extracted text and, when OCR is needed but unavailable, the OCR
    /// problem.</summary>
    private static List<SettingsPill> TextOcrPills(ExportSettings export, WorkerPoolService workers)
    {
        // The text pill is always first. The OCR problem follows only when it applies.
        var pills = new List<SettingsPill> { TextPill(export, workers) };
        SettingsPill? ocrProblem = OcrProblem(export, workers);
        if (ocrProblem is not null)
        {
            pills.Add(ocrProblem);
        }

        return pills;
    }

    /// <summary>The missing- or relative-output-folder problem; <paramref name="splitName"/> points the message at
    /// the export settings and makes the pill open them.</summary>
    private static SettingsPill? OutputFolderProblem(ExportSettings export, bool splitName = false)
    {
        // Trimmed and null-safe in the same way as the folder text in FilePills, so the two pills
        // agree on what counts as missing.
        string folder = (export.OutputFolder ?? "").Trim();
        if (folder.Length == 0)
        {
            return new SettingsPill(
                PillCategory.Problem,
                "No output folder",
                "No output folder is set, so the export can't start. Choose one " + (splitName ? "in Export settings…." : "on the Output tab."),
                "Problem: no output folder",
                ProductionSettingsTab.Output,
                Icon: UrIconKind.Fault,
                OpensExportSettings: splitName);
        }

        // A folder such as "Productions" or "C:Productions" isn't fully qualified, so it gets the
        // relative-path problem.
        return IsFullPath(folder)
            ? null
            : new SettingsPill(
                PillCategory.Problem,
                "Output folder isn't a full path",
                "“" + folder + "” isn't a full path (such as D:\\Productions), so the export would refuse it.",
                "Problem: the output folder isn't a full path",
                ProductionSettingsTab.Output,
                Icon: UrIconKind.Fault,
                OpensExportSettings: splitName);
    }

    /// <summary>Export is refused without OCR being available.</summary>
    private static SettingsPill? OcrProblem(ExportSettings export, WorkerPoolService workers) => ((export.ExportText, export.Ocr) is (true, OcrSettings ocr) && ocr.Source != TextSource.TextLayerOnly && workers.OcrState == OcrEngineState.Unavailable)
        ? new SettingsPill(
            PillCategory.Problem,
            "OCR unavailable",
            workers.StatusText + " An export that needs OCR is refused; \"Text layer only\" still works.",
            "Problem: OCR is unavailable",
            ProductionSettingsTab.TextOcr,
            Icon: UrIconKind.Fault)
        : null;

    /// <summary>The text-extraction pill: the TEXT folder and where the text comes from, with the engine state when
    /// OCR is in play.</summary>
    private static SettingsPill TextPill(ExportSettings export, WorkerPoolService workers)
    {
        // With no OCR settings stored, the defaults supply the source, languages and dpi.
        OcrSettings ocr = export.Ocr ?? new OcrSettings();
        // With text export off, the OCR settings don't matter, so a single muted pill is returned.
        if (!export.ExportText)
        {
            return new SettingsPill(
                PillCategory.TextOcr,
                "No text files",
                "Text files aren't exported (no TEXT folder, empty TEXTPATH).",
                "No text files",
                ProductionSettingsTab.TextOcr,
                Glyph: "\uE8FE",
                IsMuted: true);
        }

        // The default arm covers the text-layer-plus-OCR source and any other value.
        string label = ocr.Source switch
        {
            TextSource.OcrAll => "OCR all pages",
            TextSource.TextLayerOnly => "Text layer only",
            _ => "Text layer + OCR",
        };

        // For the mixed source the tooltip includes the threshold. With MinTextLayerChars at 20,
        // pages with fewer than 20 characters of text are OCR'd.
        string detail = ocr.Source switch
        {
            TextSource.OcrAll => "Every page is OCR'd (the text layer is ignored).",
            TextSource.TextLayerOnly => "Text comes from the PDF text layer only; scanned pages get no text.",
            _ => "Text comes from the PDF text layer; pages with fewer than " + Count(ocr.MinTextLayerChars, "character", "characters") + " of text are OCR'd.",
        };
        // When OCR can run, the background effort is added to the label. An empty effort label
        // reads as "background off", so "OCR all pages" with no effort becomes "OCR all pages ·
        // background off".
        if (ocr.Source != TextSource.TextLayerOnly)
        {
            string background = workers.BackgroundEffortLabel;
            return new SettingsPill(
                PillCategory.TextOcr,
                label + " · " + (background.Length > 0 ? background : "background off"),
                detail + $" OCR: {ocr.Languages}, {ocr.Dpi} dpi. Background OCR: "
                    + (background.Length > 0 ? background + " (pages are recognised while you work)." : "off (the export recognises them)."),
                label + " · " + (background.Length > 0 ? background : "background off"),
                ProductionSettingsTab.TextOcr,
                Glyph: "\uE8FE");
        }

        // The text-layer-only source never runs OCR, so its pill has no engine details.
        return new SettingsPill(
            PillCategory.TextOcr,
            label,
            detail,
            label,
            ProductionSettingsTab.TextOcr,
            Glyph: "\uE8FE");
    }

    /// <summary>What the load files are: profile, formats and fields, or a muted pill when none is written.</summary>
    private static SettingsPill LoadFilePill(ExportSettings export)
    {
        // The enabled formats are collected in fixed order (DAT, OPT, CSV, JSON), and the label
        // joins them with "+".
        LoadFileProfile load = export.LoadFile;
        var writing = new List<string>(4);
        if (load.Dat.Enabled)
        {
            writing.Add("DAT");
        }

        if (load.Opt.Enabled)
        {
            writing.Add("OPT");
        }

        if (load.Csv.Enabled)
        {
            writing.Add("CSV");
        }

        if (load.Json.Enabled)
        {
            writing.Add("JSON");
        }

        // With no format enabled, the pill is muted instead of naming a preset that writes
        // nothing.
        if (writing.Count == 0)
        {
            return new SettingsPill(
                PillCategory.Output,
                "No load files",
                "No DAT, OPT, CSV or JSON file is written.",
                "No load files",
                ProductionSettingsTab.LoadFiles,
                Icon: UrIconKind.Export,
                IsMuted: true);
        }

        // For example, a profile named Standard with DAT and OPT enabled shows "Standard DAT+OPT".
        string label = load.Name + " " + string.Join("+", writing);
        var detail = new System.Text.StringBuilder()
            .Append("Load files: ").Append(string.Join(", ", writing)).Append(" (")
            .Append(load.Name).Append(" preset, ").Append(Count(load.Fields.Count, "field", "fields")).Append(')');
        if (load.Json.Enabled)
        {
            // Either hash option is enough for "with SHA-256 hashes". Only when both are off does
            // the manifest read "without hashes".
            detail.Append("; JSON manifest ").Append(load.Json.IncludeHashes || load.Json.IncludeSourceHashes ? "with SHA-256 hashes" : "without hashes");
        }

        // A null or blank date format adds nothing to the tooltip.
        if (!string.IsNullOrWhiteSpace(load.DateFormat))
        {
            detail.Append("; dates as ").Append(load.DateFormat);
        }

        // The tooltip ends with a single full stop after all the optional clauses.
        detail.Append('.');
        return new SettingsPill(
            PillCategory.Output,
            label,
            detail.ToString(),
            "Load files " + label,
            ProductionSettingsTab.LoadFiles,
            Icon: UrIconKind.Export);
    }

    /// <summary>The endorsements pill (the first enabled ones, on one line) - present only while any are enabled.</summary>
    private static SettingsPill? EndorsementPill(ExportSettings export)
    {
        // Only enabled endorsements with non-blank text are shown. Blank ones are neither listed
        // nor counted in the "+n" overflow.
        List<Endorsement> enabled = export.Endorsements
            .Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Text))
            .ToList();
        if (enabled.Count == 0)
        {
            return null;
        }

        // Each shown endorsement is shortened and followed by its position's abbreviation. Three
        // enabled endorsements show the first two and then " +1".
        string text = string.Join(
            " · ",
            enabled.Take(MaxEndorsementsShown).Select(e => Shorten(e.Text.Trim()) + " " + Choices.Abbreviation(e.Position)))
            + (enabled.Count > MaxEndorsementsShown ? $" +{enabled.Count - MaxEndorsementsShown}" : "");
        // The tooltip lists every enabled endorsement with its full trimmed text, so nothing
        // truncated on the pill is lost.
        string description = "Endorsements stamped on every produced page: "
            + string.Join("; ", enabled.Select(e => "“" + e.Text.Trim() + "” " + Choices.Label(e.Position).ToLowerInvariant()))
            + ".";
        return new SettingsPill(
            PillCategory.Output,
            text,
            description,
            "Endorsements " + text,
            ProductionSettingsTab.Endorsements);
    }

    /// <summary>
    /// Reads the file names and titles once for every file-name set. A failure is logged rather
    /// than thrown, so the numbering pills still appear.
    /// </summary>
    private static NamingContext? TryCreateNaming(UnitizationProject project)
    {
        try
        {
            // A successful read is shared by every NumberingResult that Build creates.
            return NamingContext.From(project);
        }
        catch (Exception ex)
        {
            // The numbering itself must stick around: names aren't extracted, so a FileName set falls back to its
            // ids.
            AppLog.Warn("The settings bar couldn't read the file names and titles", ex);
            // With a null context, NumberingResult is built with no names, as the catch comment
            // above describes for file-name sets.
            return null;
        }
    }

    /// <summary>A schema's display name; delegates to <see cref="SettingsBarSummary.DisplayName"/>, so naming stays
    /// defined once.</summary>
    private static string DisplayName(NumberingSchema schema) => SettingsBarSummary.DisplayName(schema);

    /// <summary>
    /// An illustrative name for when no real document is available. The separators and padding are
    /// the schema's own, so the sample still shows how its names are spelled.
    /// </summary>
    private static string SampleName(NumberingSchema schema) => schema.NameStyle switch
    {
        SourceNameStyle.FileTitle => "Contract" + schema.TitleSeparator + "Exhibit A",
        SourceNameStyle.Custom => schema.NameTemplate,
        _ => "Contract" + schema.NameSeparator + Pad(1, schema.NamePadding),
    };

    /// <summary>
    /// Any ArgumentException from the check counts as "not a full path", so an invalid path becomes
    /// a problem pill and never an exception.
    /// </summary>
    private static bool IsFullPath(string folder)
    {
        try
        {
            return Path.IsPathFullyQualified(folder);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// For example, a 30-character text becomes its first 23 characters plus "…", which is 24 in
    /// all.
    /// </summary>
    private static string Shorten(string text) => text.Length > MaxEndorsementTextLength ? text[..(MaxEndorsementTextLength - 1)] + "…" : text;

    /// <summary>
    /// The number is formatted with the invariant culture, and negative digit counts clamp to 0. A
    /// number wider than the padding is never cut: Pad(1234, 3) gives "1234".
    /// </summary>
    private static string Pad(long number, int digits)
        => number.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(Math.Max(0, digits), '0');

    /// <summary>
    /// Singular or plural wording comes from the shared DisplayFormat helper.
    /// </summary>
    private static string Count(long count, string singular, string plural)
        => DisplayFormat.Count(count, singular, plural);

    /// <summary>
    /// Every schema problem opens the Numbering tab with that schema selected. Its automation name
    /// "Problem with &lt;set&gt;: &lt;text&gt;" is what the summary's problem list reports.
    /// </summary>
    private static SettingsPill Problem(string text, string detail, string name, string schemaId)
        => new(
            PillCategory.Problem,
            text,
            name + ": " + detail,
            "Problem with " + name + ": " + text,
            ProductionSettingsTab.Numbering,
            schemaId,
            Icon: UrIconKind.Fault);

    /// <summary>
    /// A lazy iterator, so each check runs only when the caller enumerates it. Several problems can
    /// be yielded for one set, always in this order.
    /// </summary>
    private static IEnumerable<SettingsPill> SchemaProblems(NumberingSchema schema, NumberingResult numbering, string name, bool isPrimary)
    {
        // The overflow message depends on the level: ordinary sets are measured against Padding
        // and file-name sets against NamePadding.
        if (numbering.Overflows)
        {
            string text;
            string detail;
            if (schema.Level != NumberingLevel.SourceName)
            {
                text = "Number overflow";
                // The last number is formatted with the current culture's group separators. It is
                // the value that no longer fits in the configured digits.
                detail = $"the last number ({numbering.LastNumber.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)}) needs more than {schema.Padding} digits, so ids won't all be the same length and won't sort. Increase Digits.";
            }
            else
            {
                text = "Name number overflow";
                detail = $"a file-name sequence number ({numbering.LastNumber.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)}) needs "
                    + $"more than {schema.NamePadding} digits, so names won't all sort in order. Increase the file-name digits.";
            }

            yield return Problem(text, detail, name, schema.Id);
        }

        // The longest document's page count is the one that overflows the page digits.
        if (numbering.PageSuffixOverflows)
        {
            yield return Problem(
                "Page suffix overflow",
                $"the longest document has {Count(numbering.LongestDocumentPageCount, "page", "pages")}, more than {schema.PagePadding} page digits can number, so page ids change width part-way. Increase the page digits.",
                name,
                schema.Id);
        }

        // The family with the most attachments is the one that overflows the attachment digits.
        if (numbering.AttachmentSuffixOverflows)
        {
            yield return Problem(
                "Attachment suffix overflow",
                $"a family has {Count(numbering.MostAttachmentsInAFamily, "attachment", "attachments")}, more than {schema.AttachmentPadding} attachment digits can number. Increase the attachment digits.",
                name,
                schema.Id);
        }

        // Primary-only checks: only the primary set keys the Opticon file and names the output PDFs.
        if (isPrimary && numbering.HasDuplicatePageIds)
        {
            // Duplicate page ids are reported only for the primary set, because no other set's
            // page ids are used as keys.
            yield return Problem(
                "Duplicate page ids",
                "pages of multi-page documents share an id, but the primary set's page ids key the Opticon file (and name the PDFs in one-PDF-per-page mode). Turn on the page suffix.",
                name,
                schema.Id);
        }

        // Returns how many documents were numbered to keep their names unique and an example of
        // the first one. The pill text shows the count with the current culture's grouping.
        int renamed = NumberingChecks.RenamedDocuments(numbering, out string? firstRenamed);
        if (renamed > 0)
        {
            yield return Problem(
                "Name collisions: " + renamed.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                Count(renamed, "document was", "documents were")
                    + " numbered to keep names unique (e.g. " + firstRenamed + "), because other documents "
                    + "have the same name: PDFs with the same file name in different folders, or the same "
                    + "title twice. Such names depend on document order; give the documents titles, or "
                    + "add {TITLE}.",
                name,
                schema.Id);
        }

        // Only the primary set names the produced PDFs. The property pattern runs the file-name
        // check once and binds its non-null result.
        if (isPrimary && InvalidFileName(schema, numbering) is { } invalid)
        {
            yield return Problem(
                "Invalid file names",
                "produced PDFs are named after the primary set's ids, and “" + invalid + "” has a character Windows doesn't allow in file names (\\ / : * ? \" < > |) or ends with a dot or space.",
                name,
                schema.Id);
        }
    }
}
