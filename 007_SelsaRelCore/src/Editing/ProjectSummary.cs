/*
 * Gathers a snapshot of a ProjectSession for the information window and turns it into display
 * strings. Build makes one pass over the pages to count flags and reviews. Outside Split & Name it
 * summarizes each numbering set, primary first; in Split & Name it resolves document names for
 * their counts. It then rates each imported PDF through two optional callbacks and stores
 * everything in init-only properties. The "…Text" properties and ToText work only from those
 * stored values, so the session is never touched after Build returns.
 */
using System.Globalization;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Editing;

/// <summary>
/// What the document information window says about a project: what it is, how far the review
/// has got, what the work yields (documents, families, attachments), how each numbering set
/// turns out, where the export writes and which PDFs the pages come from — each fact in its
/// short form and, where the export screen words it too, in its sentence (the "…Text" properties).
/// <para>Built by <see cref="Build"/> from a <see cref="ProjectSession"/>. <see cref="ToText"/>
/// renders the whole report as one selectable string, and <see cref="DisplayName"/> gives the
/// window's title. Immutable and self-contained.</para>
/// </summary>
public sealed class ProjectSummary
{
    /// <summary>The document's name while it has no file yet (the form's own "Untitled project").</summary>
    public const string UntitledName = "Untitled project";

    /// <summary>The save state of a project that has never been saved.</summary>
    public const string NotSavedText = "Not saved yet";

    /// <summary>The placeholder for a destination that has not been chosen yet.</summary>
    public const string NotSetText = "Not set";

    /// <summary>How the slices are arranged in folders (Split &amp; Name only; empty otherwise).</summary>
    public string FoldersText { get; private init; } = "";

    /// <summary>Which outputs the export writes (Split &amp; Name only; empty otherwise).</summary>
    public string OutputsText { get; private init; } = "";

    /// <summary>Whether and how text files are written (Split &amp; Name only; empty otherwise).</summary>
    public string TextFilesText { get; private init; } = "";

    /// <summary>The project's title: its file name without extension, or <see cref="UntitledName"/>.</summary>
    public string DisplayName { get; private init; } = UntitledName;

    /// <summary>The imported PDFs, in import order.</summary>
    public IReadOnlyList<SourceSummary> Sources { get; private init; } = [];

    /// <summary>
    /// The private constructor and private init setters leave Build as the only way to make an
    /// instance.
    /// </summary>
    private ProjectSummary() { }

    /// <summary>
    /// What the project picked for its documents (<see cref="Model.ProjectMode.Production"/> or
    /// <see cref="Model.ProjectMode.SplitName"/>).
    /// </summary>
    public ProjectMode Mode { get; private init; }

    /// <summary>
    /// Whether the project is Split &amp; Name; any other mode is reported as a production project.
    /// </summary>
    public bool IsSplitName => Mode == ProjectMode.SplitName;

    /// <summary>How many documents carry no typed name and are named after their PDF (Split &amp; Name only; zero otherwise).</summary>
    public int UnnamedDocumentCount { get; private init; }

    /// <summary>
    /// How many document names had to be adjusted to stay unique (Split &amp; Name only; zero otherwise).
    /// </summary>
    public int RenamedDocumentCount { get; private init; }

    /// <summary>
    /// The project file's full path, or null for a project that has never been saved.
    /// </summary>
    public string? FilePath { get; private init; }

    /// <summary>Changes made since the last save.</summary>
    public bool HasUnsavedChanges { get; private init; }

    /// <summary>Every page the PDFs carry between them.</summary>
    public int PageCount { get; private init; }

    /// <summary>Pages that are not excluded — the pages the export writes into documents.</summary>
    public int ProducedPageCount { get; private init; }

    /// <summary>Pages the worker has excluded from the documents.</summary>
    public int ExcludedPageCount => PageCount - ProducedPageCount;

    /// <summary>The documents the production unitizes into (excluded pages produce none of them).</summary>
    public int DocumentCount { get; private init; }

    /// <summary>The family units the documents form, attachments included.</summary>
    public int FamilyCount { get; private init; }

    /// <summary>The attachments among the documents.</summary>
    public int AttachmentCount { get; private init; }

    /// <summary>
    /// Pages carrying the worker's flag. Not part of <see cref="IsReviewComplete"/>.
    /// </summary>
    public int FlaggedPageCount { get; private init; }

    /// <summary>Pages the worker has visited; the measure behind <see cref="IsReviewComplete"/>.</summary>
    public int ReviewedPageCount { get; private init; }

    /// <summary>Pages not visited yet — everything <see cref="ReviewedPageCount"/> has not reached.</summary>
    public int UnreviewedPageCount => PageCount - ReviewedPageCount;

    /// <summary>
    /// True when there are pages and every one of them has been reviewed.
    /// </summary>
    public bool IsReviewComplete => PageCount > 0 && ReviewedPageCount >= PageCount;

    /// <summary>
    /// The numbering sets, primary first. Empty in Split &amp; Name, where numbering sets do not exist.
    /// </summary>
    public IReadOnlyList<NumberingSetSummary> NumberingSets { get; private init; } = [];

    /// <summary>
    /// The export's output folder, or null while it is unset (blank or whitespace collapses to null).
    /// </summary>
    public string? OutputFolder { get; private init; }

    /// <summary>
    /// The volume name, or null while it is unset (blank or whitespace collapses to null); always
    /// null in Split &amp; Name.
    /// </summary>
    public string? VolumeName { get; private init; }

    /// <summary>The filed path the window shows, or <see cref="NotSavedText"/> for a project that has never been saved.</summary>
    public string FileText => FilePath ?? NotSavedText;

    /// <summary>
    /// The save state the dialog words, with "No changes yet" for a project that has never been saved.
    /// </summary>
    public string SaveStateText => HasUnsavedChanges ? "Unsaved changes"
                                 : FilePath is null  ? "No changes yet"
                                                     : "All changes saved";

    /// <summary>
    /// The review line the dialog shows: "X of N reviewed · Y left" while pages remain, "All N pages
    /// reviewed" (or "The page is reviewed") once every page has been visited, "No pages yet" with none.
    /// </summary>
    public string ReviewText
    {
        get
        {
            // This check comes first because IsReviewComplete is false for zero pages, which would
            // otherwise yield "0 of 0 reviewed · 0 left".
            if (PageCount == 0) return "No pages yet";
            // For example, 120 pages with 45 reviewed gives "45 of 120 reviewed · 75 left".
            if (!IsReviewComplete) return $"{Number(ReviewedPageCount)} of {Number(PageCount)} reviewed · {Number(UnreviewedPageCount)} left";
            // IsReviewComplete uses >=, so this branch is reached even if the reviewed count
            // exceeds the page count.
            return PageCount == 1 ? "The page is reviewed" : $"All {Number(PageCount)} pages reviewed";
        }
    }

    /// <summary>True when the output folder is set.</summary>
    public bool IsOutputFolderSet => OutputFolder is not null;

    /// <summary>True when the volume name is set.</summary>
    public bool IsVolumeSet => VolumeName is not null;

    /// <summary>
    /// The one line pointing at the missing output destinations, or null when nothing is missing:
    /// the output folder (and, outside Split &amp; Name, the volume) must be set before an export.
    /// </summary>
    public string? OutputFixText
    {
        get
        {
            // Build always leaves VolumeName null in Split & Name, so only the folder is checked
            // here; testing the volume would always report it missing.
            if (IsSplitName) return OutputFolder is null ? "Set it in Export settings…: the export can't start without it." : null;
            // Both missing gets the plural sentence, exactly one missing gets the singular
            // sentence, and both set gives null.
            bool noFolder = OutputFolder is null, noVolume = VolumeName is null;
            return noFolder && noVolume
                ? "Set them in Production settings… (the Output tab): the export can't start without them."
                : noFolder
                    ? "Set it in Production settings… (the Output tab): the export can't start without it."
                    : noVolume
                        ? "Set it in Production settings… (the Output tab): the export can't start without it."
                        : null;
        }
    }

    /// <summary>
    /// How the documents are named, as plural-honest counts (see <see cref="DescribeNames"/>).
    /// </summary>
    public string NamesText => DescribeNames(DocumentCount, UnnamedDocumentCount, RenamedDocumentCount);

    /// <summary>
    /// The names line: "No documents yet" without documents, otherwise whether every document is
    /// named or how many are named after their PDF — followed, when any name had to be adjusted,
    /// by how many were renamed to stay unique.
    /// </summary>
    public static string DescribeNames(int documents, int unnamed, int renamed)
    {
        // For example, 5 documents with none unnamed gives "All 5 documents named", and 2 unnamed
        // gives "2 unnamed (named after their PDF)". The unnamed count is not checked against the
        // document count.
        string named = documents == 0 ? "No documents yet"
                     : unnamed == 0  ? documents == 1 ? "The document is named" : $"All {Number(documents)} documents named"
                                     : $"{Number(unnamed)} unnamed (named after their PDF)";
        // A renamed count of 3 appends " · 3 renamed to stay unique" to any of the three forms,
        // including "No documents yet".
        return renamed > 0 ? $"{named} · {Number(renamed)} renamed to stay unique" : named;
    }

    /// <summary>
    /// The PDFs heading: "No PDFs imported yet" without any, otherwise "N PDFs · P pages", plurals honest.
    /// </summary>
    public string SourcesHeading => Sources.Count == 0
        ? "No PDFs imported yet"
        : $"{Number(Sources.Count)} {(Sources.Count == 1 ? "PDF" : "PDFs")} · {Pages(SourcePageCount)}";

    /// <summary>
    /// How many pages the imported PDFs hold between them.
    /// </summary>
    public long SourcePageCount => Sources.Sum(s => (long)s.PageCount);

    /// <summary>
    /// Gathers a project's state for its document information window from its session: the saved
    /// details, the page and document counts of the index, the numbering ranges, the destinations
    /// and the imported PDFs. A numbering set that cannot be laid out says so in its own range text.
    /// </summary>
    public static ProjectSummary Build(
        ProjectSession session, Func<int, bool>? isSourceUnavailable = null, Func<int, int?>? availablePageCount = null)
    {
        // Only the session is required; without the two callbacks every source is rated Available.
        ArgumentNullException.ThrowIfNull(session);

        UnitizationProject project = session.Project;
        UnitizationIndex index = session.Index;

        // Flag and review marks are independent, so one page can add to both counts.
        int flaggedPageCount = 0, reviewedPageCount = 0;
        IReadOnlyList<PageRecord> pages = session.Pages;
        for (int i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            if (page.Flagged) flaggedPageCount++;
            if (page.Reviewed) reviewedPageCount++;
        }

        // Split & Name has no numbering sets; its documents are slices with names of their own.
        bool isSplitName = project.Mode == ProjectMode.SplitName;
        // The primary is read once and matched by reference, so a distinct schema that merely
        // equals it is not treated as primary.
        var primary = project.PrimarySchema;
        List<NumberingSetSummary> numberingSets = new(isSplitName ? 0 : project.Schemas.Count);
        // OrderBy is a stable sort, so the primary (key 0) moves to the front and the rest keep
        // their order; for example, schemas A, B (primary), C become B, A, C.
        if (!isSplitName)
        {
            // The primary first; the others keep their order.
            foreach (NumberingSchema schema in project.Schemas.OrderBy(s => ReferenceEquals(s, primary) ? 0 : 1))
                numberingSets.Add(Summarize(session, schema, ReferenceEquals(schema, primary)));
        }

        string? filePath = session.FilePath;
        int unnamedDocumentCount;
        int renamedDocumentCount;
        // Name counting runs only in Split & Name; production projects keep both counts at zero.
        if (isSplitName)
        {
            (unnamedDocumentCount, renamedDocumentCount) = CountNames(project, index);
        }
        else
        {
            unnamedDocumentCount = 0;
            renamedDocumentCount = 0;
        }

        // A project without Split & Name settings falls back to a default instance, which supplies
        // the layout and the outputs sentence. These are only read when the mode is Split & Name.
        SplitNameSettings splitName = project.Export.SplitName ?? new SplitNameSettings();
        List<SourceSummary> sources = new(project.Sources.Count);
        foreach (SourceFile file in project.Sources)
        {
            // The count is null when no callback was given or when the callback returns null; then
            // only the unavailable check can change the rating.
            int? available = availablePageCount?.Invoke(file.Id);
            // Unavailable takes priority over Incomplete. Incomplete needs a known count strictly
            // below the recorded one: for a 40-page file, a count of 35 gives Incomplete, while 40
            // or 50 gives Available.
            SourceAvailability availability = isSourceUnavailable is { } unavailable && unavailable(file.Id)
                ? SourceAvailability.Unavailable
                : available is { } present && present < file.PageCount
                    ? SourceAvailability.Incomplete
                    : SourceAvailability.Available;
            // A blank custodian becomes null and any other is trimmed. The available count is
            // passed only for an Incomplete source.
            sources.Add(new SourceSummary(
                file.Id,
                file.FileName,
                file.Path,
                file.PageCount,
                string.IsNullOrWhiteSpace(file.Custodian) ? null : file.Custodian.Trim(),
                availability,
                availability == SourceAvailability.Incomplete ? available : null));
        }

        // DisplayName falls back to UntitledName when the path's file name without its extension
        // is empty, as it is for ".pdf".
        return new ProjectSummary
        {
            Mode = project.Mode,
            UnnamedDocumentCount = unnamedDocumentCount,
            RenamedDocumentCount = renamedDocumentCount,
            FilePath = filePath,
            DisplayName = filePath is not null && Path.GetFileNameWithoutExtension(filePath) is { Length: > 0 } name ? name : UntitledName,
            HasUnsavedChanges = session.IsDirty,
            PageCount = session.PageCount,
            ProducedPageCount = index.IncludedPageCount,
            DocumentCount = index.Documents.Count,
            FamilyCount = index.Families.Count,
            AttachmentCount = index.AttachmentCount,
            FlaggedPageCount = flaggedPageCount,
            ReviewedPageCount = reviewedPageCount,
            NumberingSets = numberingSets,
            // Blank or whitespace collapses to null — the model's own meaning of an unset path.
            OutputFolder = NullIfBlank(project.Export.OutputFolder),
            VolumeName = isSplitName ? null : NullIfBlank(project.Export.VolumeName),
            Sources = sources,
            // The destination sentences, in Split & Name only.
            FoldersText = isSplitName ? DescribeFolders(splitName.Layout) : "",
            OutputsText = isSplitName ? DescribeOutputs(splitName, SplitNameOutputBasis.Of(project), withNames: true) : "",
            TextFilesText = isSplitName ? DescribeTextFiles(project.Export) : "",
        };
    }

    /// <summary>The report as the window shows it — one selectable string, each fact on its own line, the numbering one line per set.</summary>
    public string ToText()
    {
        // Lines end in '\n' rather than Environment.NewLine, so the text is the same on every
        // platform. The three header lines are shared by both modes.
        var text = new System.Text.StringBuilder();
        text.Append("Project: ").Append(DisplayName).Append('\n');
        text.Append("File: ").Append(FileText).Append('\n');
        text.Append(SaveStateText).Append('\n');
        text.Append('\n');
        // Split & Name returns early and leaves out the family, attachment, numbering and volume
        // lines.
        if (IsSplitName)
        {
            AppendSplitName(text);
            AppendSources(text);
            return text.ToString();
        }
        // The excluded count is derived: PageCount minus ProducedPageCount.
        text.Append("Pages: ").Append(Number(PageCount))
            .Append(" (").Append(Number(ProducedPageCount)).Append(" produced, ")
            .Append(Number(ExcludedPageCount)).Append(" excluded)\n");
        text.Append("Documents: ").Append(Number(DocumentCount)).Append('\n');
        text.Append("Families: ").Append(Number(FamilyCount)).Append('\n');
        text.Append("Attachments: ").Append(Number(AttachmentCount)).Append('\n');
        text.Append("Flagged pages: ").Append(Number(FlaggedPageCount)).Append('\n');
        text.Append("Review: ").Append(ReviewText).Append('\n');
        text.Append('\n');
        text.Append("Numbering:\n");
        // Each set prints as two spaces, its name, then "(primary, " only for the primary, then
        // its level text in parentheses, then ": " and its range text.
        foreach (NumberingSetSummary set in NumberingSets)
            text.Append("  ").Append(set.Name).Append(" (").Append(set.IsPrimary ? "primary, " : "")
                .Append(set.LevelText).Append("): ").Append(set.RangeText).Append('\n');
        text.Append('\n');
        // An unset destination prints NotSetText, because Build turned blank values into null.
        text.Append("Output folder: ").Append(OutputFolder ?? NotSetText).Append('\n');
        text.Append("Volume: ").Append(VolumeName ?? NotSetText).Append('\n');
        text.Append('\n');
        AppendSources(text);
        return text.ToString();
    }

    /// <summary>
    /// The Split &amp; Name block of the report: the counts, the review and the destination rows.
    /// </summary>
    private void AppendSplitName(System.Text.StringBuilder text)
    {
        // Unlike the production layout, this block adds a Kind line and the name counts in place
        // of families and attachments, and it ends with the three destination sentences instead of
        // a volume.
        text.Append("Kind: Split & Name\n");
        text.Append("Pages: ").Append(Number(PageCount))
            .Append(" (").Append(Number(ProducedPageCount)).Append(" produced, ")
            .Append(Number(ExcludedPageCount)).Append(" excluded)\n");
        text.Append("Documents: ").Append(Number(DocumentCount)).Append('\n');
        text.Append("Unnamed documents: ").Append(Number(UnnamedDocumentCount)).Append('\n');
        text.Append("Renamed to stay unique: ").Append(Number(RenamedDocumentCount)).Append('\n');
        text.Append("Flagged pages: ").Append(Number(FlaggedPageCount)).Append('\n');
        text.Append("Review: ").Append(ReviewText).Append('\n');
        text.Append('\n');
        text.Append("Output folder: ").Append(OutputFolder ?? NotSetText).Append('\n');
        text.Append("Folders: ").Append(FoldersText).Append('\n');
        text.Append("Outputs: ").Append(OutputsText).Append('\n');
        text.Append("Text: ").Append(TextFilesText).Append('\n');
        text.Append('\n');
    }

    /// <summary>The imported PDFs the project's pages come from, one line each, with any problem they have.</summary>
    private void AppendSources(System.Text.StringBuilder text)
    {
        // Sources are numbered from 1 through Number, so long lists get thousands separators. The
        // custodian and problem parts appear only when present, and the path always ends the line.
        text.Append("Sources: ").Append(SourcesHeading).Append('\n');
        for (int i = 0; i < Sources.Count; i++)
        {
            var source = Sources[i];
            text.Append("  ").Append(Number(i + 1)).Append(". ").Append(source.FileName)
                .Append(" · ").Append(Pages(source.PageCount));
            if (source.Custodian is { } custodian) text.Append(" · custodian ").Append(custodian);
            if (source.ProblemText is { } problem) text.Append(" · ").Append(problem);
            text.Append(" · ").Append(source.Path).Append('\n');
        }
    }

    /// <summary>
    /// A count in the report's words — digits only, with the current culture's thousands
    /// separators.
    /// </summary>
    public static string Number(long value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// A page count in the report's words — "1 page", otherwise "<see cref="Number"/> pages".
    /// </summary>
    public static string Pages(long value) => Number(value) + (value == 1 ? " page" : " pages");

    /// <summary>
    /// What the outputs build, as one sentence — e.g. "PDF per document; combined PDF “RD.pdf”" —
    /// or "None chosen". <paramref name="withNames"/> false drops the file names of the combined
    /// PDF and the portfolio; <paramref name="basis"/> supplies the facts their names expand from.
    /// </summary>
    public static string DescribeOutputs(
        SplitNameSettings settings, SplitNameOutputBasis? basis, bool withNames = true)
    {
        // The capacity of 3 matches the three possible outputs. Named outputs get their file name
        // from SplitNameOutputNames.Expand with ".pdf" appended.
        ArgumentNullException.ThrowIfNull(settings);
        List<string> parts = new(capacity: 3);
        if (settings.WriteDocumentPdfs) parts.Add("PDF per document");
        if (settings.WriteCombinedPdf)
            parts.Add(withNames ? $"combined PDF “{SplitNameOutputNames.Expand(settings.CombinedFileName, SplitNameOutput.Combined, basis)}.pdf”" : "combined PDF");
        if (settings.WritePortfolio)
            parts.Add(withNames ? $"PDF portfolio “{SplitNameOutputNames.Expand(settings.PortfolioFileName, SplitNameOutput.Portfolio, basis)}.pdf”" : "PDF portfolio");
        // Returning here guarantees that joined is non-empty, so joined[0] below cannot fail.
        if (parts.Count == 0) return "None chosen";
        string joined = string.Join("; ", parts);
        // This capitalizes only the first letter, so "combined PDF; PDF portfolio" becomes
        // "Combined PDF; PDF portfolio".
        return char.ToUpperInvariant(joined[0]) + joined[1..];
    }

    /// <summary>The folder arrangement's sentence.</summary>
    public static string DescribeFolders(SplitNameLayout layout) => layout switch
    {
        SplitNameLayout.FolderPerSource => "One folder per imported PDF",
        _ => "Flat (every document in the output folder)",
    };

    /// <summary>The text files' sentence.</summary>
    public static string DescribeTextFiles(ExportSettings export)
    {
        ArgumentNullException.ThrowIfNull(export);
        if (!export.ExportText) return "No text files";
        // A null Ocr setting counts as TextLayerWithOcrFallback, and any TextSource value not listed also
        // reads "text layer + OCR".
        string origin = (export.Ocr?.Source ?? TextSource.TextLayerWithOcrFallback) switch
        {
            TextSource.OcrAll => "OCR every page",
            TextSource.TextLayerOnly => "text layer only",
            _ => "text layer + OCR",
        };
        return $"A text file beside each PDF ({origin})";
    }

    /// <summary>
    /// How many documents carry no typed name and how many names had to be adjusted to stay unique,
    /// from the resolved document names; zero, zero when the names cannot be resolved.
    /// </summary>
    private static (int unnamed, int renamed) CountNames(UnitizationProject project, UnitizationIndex index)
    {
        // Any exception from resolving or enumerating names gives (0, 0), so counts taken partway
        // through are dropped and the window still builds.
        try
        {
            int unnamed = 0, renamed = 0;
            foreach (DocumentName name in SplitNaming.Resolve(project, index))
            {
                // A name can be both untyped and adjusted, so it counts in both totals.
                if (!name.IsTyped) unnamed++;
                if (name.WasAdjusted) renamed++;
            }
            return (unnamed, renamed);
        }
        catch (Exception)
        {
            return (0, 0);
        }
    }

    /// <summary>One set's sentence: its name, its range, and — when the layout or the set fails — why.</summary>
    private static NumberingSetSummary Summarize(ProjectSession session, NumberingSchema schema, bool isPrimary)
    {
        // A blank set name shows as "(unnamed set)"; any other name is trimmed.
        string name = string.IsNullOrWhiteSpace(schema.Name) ? "(unnamed set)" : schema.Name.Trim();
        UnitizationIndex index = session.Index;
        // With no included pages, no numbering is computed, which also avoids asking for ordinal
        // -1 below.
        if (index.IncludedPageCount == 0)
            return new(name, schema.Level, isPrimary, NumberingRangeState.NoPages, "", "", Problem: null);
        try
        {
            // Only the first and last production ordinals (0 and IncludedPageCount - 1) are looked
            // up; their ids form the range.
            var result = session.GetNumbering(schema);
            string first = result.GetPageId(index.PageAtProductionOrdinal(0));
            string last = result.GetPageId(index.PageAtProductionOrdinal(index.IncludedPageCount - 1));
            // An empty id at either end marks the set Failed with a fixed reason rather than
            // showing half a range.
            return first.Length > 0 && last.Length > 0
                ? new(name, schema.Level, isPrimary, NumberingRangeState.Numbered, first, last, Problem: null)
                : new NumberingSetSummary(name, schema.Level, isPrimary, NumberingRangeState.Failed, "", "", "the numbering gave a page no id");
        }
        catch (Exception ex)
        {
            // Any failure becomes the set's own sentence; the window never crashes over it.
            return new(name, schema.Level, isPrimary, NumberingRangeState.Failed, "", "", ex.Message);
        }
    }

    /// <summary>
    /// Non-blank text is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
