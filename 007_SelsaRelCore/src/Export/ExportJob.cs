/*
 * Holds the export settings that are saved and loaded as JSON: endorsement stamps, a load-file
 * profile with DAT, OPT, CSV and JSON options, and the folder and volume layout. Every property
 * has a default, so any field missing from disk falls back to it. ExportSpaceEstimate.For walks a
 * prepared snapshot once before the job starts. It counts the included pages of each source and
 * scales that source's file length by the same share, then adds fixed per-page and per-document
 * allowances. While the job runs, RemainingAfter applies those byte figures to a telemetry
 * snapshot. ExportIssueCounts turns a per-kind tally array into category figures and a short
 * phrase.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Export;

// ----------------------------------------------------------------------------
// Export settings
//
// SettingsFile.Read does not require these fields on disk — a pre-export
// settings file simply keeps the defaults here.
// ----------------------------------------------------------------------------

public sealed class Endorsement
{
    /// <summary>
    /// A newly created endorsement is switched on and stamps "CONFIDENTIAL" in bold black on a
    /// white background, unless the stored settings say otherwise.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Text { get; set; } = "CONFIDENTIAL";
    public StampPosition Position { get; set; } = StampPosition.BottomLeft;
    public float FontSize { get; set; } = 10f;
    public float MarginPt { get; set; } = 18f;
    public bool Bold { get; set; } = true;
    public bool WhiteBackground { get; set; } = true;
    /// <summary>
    /// The colour is a hex RGB string; "#000000" is black.
    /// </summary>
    public string Color { get; set; } = "#000000";
}

public sealed class LoadFileField
{
    public string Header { get; set; } = "";

    /// <summary>Tokens: {DOCID} {VOLUME} {IMAGEFILE} {FULLPATH} {RELPATH} {PAGECOUNT}
    /// {PRODBEGBATES} {PRODENDBATES} plus any {meta:Name} metadata field.</summary>
    public string Template { get; set; } = "";

    /// <summary>
    /// System.Text.Json needs this public parameterless constructor to deserialize a field, because
    /// the two-argument one also exists.
    /// </summary>
    public LoadFileField() { }
    public LoadFileField(string header, string template) { Header = header; Template = template; }
}

public sealed class DatOptions
{
    public bool Enabled { get; set; } = true;
    public string FileNameTemplate { get; set; } = "{VOLUME}.dat";

    /// <summary>DC4 (ASCII 20).</summary>
    public string FieldDelimiter { get; set; } = "\u0014";

    /// <summary>þ</summary>
    public string TextQualifier { get; set; } = "þ";

    /// <summary>®</summary>
    public string NewlineReplacement { get; set; } = "®";

    /// <summary>
    /// The default delimiter here is a semicolon, separate from the DC4 field delimiter above.
    /// </summary>
    public string MultiValueDelimiter { get; set; } = ";";
    public string Encoding { get; set; } = "utf-8";
    /// <summary>
    /// The DAT and CSV files default to UTF-8 with a byte order mark, while OPT has no BOM option
    /// at all.
    /// </summary>
    public bool WriteByteOrderMark { get; set; } = true;
    public bool IncludeHeader { get; set; } = true;
}

public sealed class OptOptions
{
    public bool Enabled { get; set; } = true;
    public string FileNameTemplate { get; set; } = "{VOLUME}.opt";

    /// <summary>OPT control files are windows-1252 in practice.</summary>
    public string Encoding { get; set; } = "windows-1252";

    /// <summary>
    /// With no initializer, this is the enum's zero value until a settings file sets it.
    /// </summary>
    public OptMultiPageStyle MultiPageStyle { get; set; }
}

public sealed class CsvOptions
{
    /// <summary>
    /// CSV and the JSON manifest are off by default; only DAT and OPT are enabled out of the box.
    /// </summary>
    public bool Enabled { get; set; }
    public string FileNameTemplate { get; set; } = "{VOLUME}.csv";
    public string Delimiter { get; set; } = ",";
    public bool IncludeHeader { get; set; } = true;
    public string Encoding { get; set; } = "utf-8";
    public bool WriteByteOrderMark { get; set; } = true;
}

public sealed class JsonManifestOptions
{
    public bool Enabled { get; set; }
    public string FileNameTemplate { get; set; } = "{VOLUME}.json";
    public bool Indented { get; set; }
    public bool IncludeHashes { get; set; } = true;
    public bool IncludeSourceHashes { get; set; } = true;
}

public sealed class LoadFileProfile
{
    public string Name { get; set; } = "Relativity";
    public DatOptions Dat { get; set; } = new();
    public OptOptions Opt { get; set; } = new();
    public CsvOptions Csv { get; set; } = new();
    public JsonManifestOptions Json { get; set; } = new();
    /// <summary>
    /// Starts empty, so a profile built with new() has no columns until fields are added.
    /// </summary>
    public List<LoadFileField> Fields { get; set; } = [];

    /// <summary>Optional prefix joined onto every relative path token.</summary>
    public string PathPrefix { get; set; } = "";

    public bool UseBackslashes { get; set; } = true;

    /// <summary>
    /// A .NET custom date format string, giving month/day/year with zero-padded month and day by
    /// default.
    /// </summary>
    public string DateFormat { get; set; } = "MM/dd/yyyy";
}

public sealed class ExportSettings
{
    public string OutputFolder { get; set; } = "";
    public string VolumeName { get; set; } = "VOL001";
    public string ImagesFolderName { get; set; } = "IMAGES";
    public string TextFolderName { get; set; } = "TEXT";
    public string DataFolderName { get; set; } = "DATA";
    public int MaxFilesPerFolder { get; set; } = 1000;

    /// <summary>
    /// PdfMode and StampCheck, like OverwriteExisting, default to their zero or false value.
    /// </summary>
    public PdfOutputMode PdfMode { get; set; }

    public StampCheck StampCheck { get; set; }

    public bool OverwriteExisting { get; set; }
    public bool ExportText { get; set; } = true;

    public OcrSettings Ocr { get; set; } = new();
    public MetadataSettings Metadata { get; set; } = new();
    public List<Endorsement> Endorsements { get; set; } = [];
    /// <summary>
    /// The initializer calls the preset factory for every new ExportSettings, so a fresh instance
    /// starts from that preset rather than from an empty profile.
    /// </summary>
    public LoadFileProfile LoadFile { get; set; } = LoadFilePresets.Relativity();

    /// <summary>The Split-name layout. Not written when it is null, so settings
    /// files without this mode keep the shape they always had.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SplitNameSettings? SplitName { get; set; }

    /// <summary>
    /// Deep copy by a JSON round trip. The clone is rebuilt from the serialized text, so it shares
    /// no nested objects or lists with this instance. A null SplitName is left out of the JSON and
    /// comes back null.
    /// </summary>
    public ExportSettings Clone() =>
        JsonSerializer.Deserialize<ExportSettings>(JsonSerializer.Serialize(this))!;
}

// ----------------------------------------------------------------------------
// The space estimate
//
// "Is there room?" — answered once, before the job starts.
// ----------------------------------------------------------------------------

/// <summary>What an export will write, in bytes — and how sure of it that is.</summary>
/// <remarks>
/// The PDFs are either copies of the registered source files or rendered from
/// the pages. Both are estimated by scaling each source file's size by the
/// fraction of its pages the job includes.
///
/// <para>The per-source denominator is <see cref="SourceFile.PageCount"/>; when
/// that is not known, the larger of the source's included pages and its pages
/// in the project.</para>
///
/// <para>A source whose size is not yet known contributes nothing and is counted
/// in <c>SourcesOfUnknownSize</c>, so the caller can say the figure is
/// incomplete.</para>
/// </remarks>
public sealed record ExportSpaceEstimate(long PdfBytes, long TextBytes, long LoadFileBytes, int SourcesOfUnknownSize)
{
    /// <summary>≈ 3 KB of UTF-8 text per page.</summary>
    public const long TextBytesPerPage = 3 * 1024;

    /// <summary>Load files are small next to the pages; a round floor per
    /// document.</summary>
    public const long LoadFileBytesPerDocument = 1024;

    /// <summary>The <c>.json</c> manifest — one record per page, small.</summary>
    public const long ManifestBytesPerPage = 512;

    /// <summary>The combined and portfolio PDFs split-name mode writes, each
    /// counted as a full copy of the estimated PDF bytes.</summary>
    public long RecombinedBytes { get; init; }

    /// <summary>
    /// In split-name mode LoadFileBytes is always zero, and in profile mode RecombinedBytes is
    /// never set, so only one of them adds to the total.
    /// </summary>
    public long TotalBytes => PdfBytes + TextBytes + LoadFileBytes + RecombinedBytes;

    /// <summary>The estimate for a PREPARED snapshot.</summary>
    public static ExportSpaceEstimate For(ProjectSnapshot snapshot, bool textExported)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The project and index are read once. Every page position that the index yields is
        // treated as a valid position in project.Pages.
        var project = snapshot.Project;
        var index = snapshot.Index;
        var pages = project.Pages;

        // The pages the index contains, by source — what the job will write.
        var pagesOfSource = new Dictionary<int, int>();

        // Every project page, by source — the fallback denominator when a
        // source's own page count is not known.
        var pagesInProject = new Dictionary<int, int>();
        // Counts every page in the project, included or not, by its source id.
        foreach (var page in pages)
        {
            pagesInProject[page.SourceId] = pagesInProject.GetValueOrDefault(page.SourceId) + 1;
        }

        for (var ordinal = 0; ordinal < index.IncludedPageCount; ordinal++)
        {
            // Production ordinals run from 0 to IncludedPageCount − 1. Each one is mapped through
            // the index to a project page, and that page's source is counted once.
            var source = pages[index.PageAtProductionOrdinal(ordinal)].SourceId;
            pagesOfSource[source] = pagesOfSource.GetValueOrDefault(source) + 1;
        }

        var pdfBytes = 0d;
        var sourcesOfUnknownSize = 0;

        foreach (var file in project.Sources)
        {
            // This check comes before the size check, so a fully excluded source is never counted
            // as being of unknown size.
            if (!pagesOfSource.TryGetValue(file.Id, out var included))
            {
                continue;        // every page of it is excluded: it produces nothing
            }

            // Not yet stated: there is no size to scale, so it is only counted.
            if (file.FileLength <= 0)
            {
                // Such a source adds nothing to PdfBytes; the count lets the caller mark the total
                // as incomplete.
                sourcesOfUnknownSize++;
                continue;
            }

            // The share of the source's pages the job includes, never above 1.
            var fraction = Math.Clamp(
                (double)included / Math.Max(1, file.PageCount > 0 ? file.PageCount : Math.Max(included, pagesInProject.GetValueOrDefault(file.Id))),
                0,
                1);

            // Example: a file of 1,000,000 bytes with PageCount 10 and 4 included pages gives a
            // fraction of 0.4, adding 400,000. If PageCount is 0 and the project holds 6 of its
            // pages, the denominator is max(4, 6) = 6. Math.Max(1, …) prevents a division by zero,
            // and the clamp caps the fraction at 1 when a stated PageCount is below the included
            // count.
            pdfBytes += file.FileLength * fraction;
        }

        var includedPages = index.IncludedPageCount;
        // For example, 100 included pages give 307,200 text bytes. The int page count is
        // multiplied by a long constant, so the product is a long.
        var textBytes = textExported ? includedPages * TextBytesPerPage : 0L;

        // Split-name mode writes no profile load file. Per-document PDFs or a
        // portfolio carry the PDF bytes; the combined PDF and the portfolio are
        // each counted again as a full copy.
        if (project.Mode == ProjectMode.SplitName)
        {
            // Without stored split-name settings, a default SplitNameSettings object decides which
            // PDFs are counted.
            var splitName = project.Export.SplitName ?? new SplitNameSettings();
            var single = (long)Math.Round(pdfBytes);

            var writesRecombined = splitName.WriteDocumentPdfs || splitName.WritePortfolio;
            // Example with 2,000,000 estimated bytes: document PDFs plus a combined PDF give
            // PdfBytes 2,000,000 and RecombinedBytes 2,000,000. A portfolio alone also gives
            // 2,000,000 for each figure. With none of the three flags set, both figures are 0.
            return new ExportSpaceEstimate(writesRecombined ? single : 0, textBytes, LoadFileBytes: 0, sourcesOfUnknownSize)
            {
                RecombinedBytes = (splitName.WriteCombinedPdf ? single : 0)
                                + (splitName.WritePortfolio ? single : 0),
            };
        }

        var profile = project.Export.LoadFile;

        // A round floor per document for the load files, plus one record per
        // page when the JSON manifest is on.
        var loadFileBytes = index.Documents.Count * LoadFileBytesPerDocument;
        if (profile.Json.Enabled)
        {
            loadFileBytes += includedPages * ManifestBytesPerPage;
        }

        // pdfBytes is summed as a double and rounded only once here, so per-source fractions do
        // not lose bytes to early rounding.
        return new ExportSpaceEstimate((long)Math.Round(pdfBytes), textBytes, loadFileBytes, sourcesOfUnknownSize);
    }

    /// <summary>The bytes the job still has to write, given its progress: the PDF
    /// and text bytes scaled by the pages not yet done, and the load-file bytes by
    /// the documents not yet recorded.</summary>
    /// <remarks>
    /// Drives the time-left estimate. The recombined PDFs are charged by the
    /// average progress of the combine and portfolio steps the job lists.
    /// </remarks>
    public long RemainingAfter(ExportTelemetrySnapshot progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // A FINISHED job's remaining estimate is zero — unconditionally: there is
        // nothing of this job left to write.
        if (progress.Finished)
        {
            return 0;
        }

        // Gives the share still to do, clamped to 0 to 1. A total of 0 counts as nothing done, so
        // the whole figure is charged.
        static double Left(int done, int total) => total > 0 ? Math.Clamp(1d - (double)done / total, 0, 1) : 1;

        // Example: PdfBytes of 1,000,000 with 250 of 1,000 pages written leaves 750,000. Text and
        // load-file bytes follow their own counters, so each part can be at a different stage.
        var remaining =
              PdfBytes  * Left(progress.PdfPagesWritten, progress.Pages)
            + TextBytes * Left(progress.TextPagesDone,   progress.Pages)
            + LoadFileBytes * Left(progress.LoadFileRecords, progress.Documents);

        // The recombined PDFs: charge the share of the combine and portfolio
        // steps that remains.
        if (RecombinedBytes > 0)
        {
            // Only the steps that the progress snapshot lists are averaged.
            var recombinedSteps = new[] { ExportStep.Combine, ExportStep.Portfolio }.Where(progress.Lists).ToList();
            // With neither step listed the average is 0, so the full RecombinedBytes is still
            // charged. Example: Combine at 0.5 and Portfolio at 0 average 0.25, which leaves 75%
            // charged.
            var recombined = recombinedSteps.Count == 0 ? 0 : recombinedSteps.Average(progress.Fraction);
            remaining += RecombinedBytes * (1 - recombined);
        }

        return (long)Math.Round(remaining);
    }
}

// ----------------------------------------------------------------------------
// Export progress reporting
// ----------------------------------------------------------------------------

/// <summary>One non-fatal problem the job noticed and carried on past.</summary>
/// <remarks>
/// Issues are COLLECTED rather than logged: a long job reports dozens of
/// completions and nobody reads a log fast enough to notice that one file's
/// embedded metadata was unreadable.
/// </remarks>
public sealed record ExportIssue(
    TimeSpan                       At,
    ExportIssueKind                Kind,
    string                         Message,
    int?                           PageIndex)
{
    /// <summary>
    /// An optional extra set with an object initializer; it is not part of the positional members.
    /// </summary>
    public string? SourcePath { get; init; }
}

/// <summary>How many <see cref="ExportIssue"/>s the job has raised, by category.</summary>
public readonly record struct ExportIssueCounts(
    int Warnings,
    int MetadataUnreadable,
    int OcrFailures,
    int LowDiskSpace,
    int LowMemory,
    int WorkerFailures)
{
    /// <summary>Every issue, of every category.</summary>
    public int Total => Warnings + MetadataUnreadable + OcrFailures + LowDiskSpace + LowMemory + WorkerFailures;

    /// <summary>Everything but OCR failures — a "Warnings" figure that counted
    /// an OCR failure (which has its own FIGURE) counted it twice.</summary>
    public int AllWarnings => Total - OcrFailures;

    /// <summary>
    /// The figures as one phrase. "None" on a settled run; "None so far" while
    /// it is still running.
    /// </summary>
    public string Describe(bool finished = false, IFormatProvider? provider = null)
    {
        // A zero total returns before the culture is looked up or any list is built.
        if (Total == 0)
        {
            return finished ? "None" : "None so far";
        }

        provider ??= System.Globalization.CultureInfo.CurrentCulture;

        // Capacity is 2 because at most two parts are added: the combined warnings and the OCR
        // failures.
        var parts = new List<string>(capacity: 2);

        if (AllWarnings > 0)
        {
            // Example: 1,234 warnings under en-US formatting reads "1,234 warnings"; exactly 1
            // reads "1 warning".
            parts.Add(AllWarnings.ToString("N0", provider) + (AllWarnings == 1 ? " warning" : " warnings"));
        }

        if (OcrFailures > 0)
        {
            parts.Add(OcrFailures.ToString("N0", provider) + (OcrFailures == 1 ? " OCR failure" : " OCR failures"));
        }

        // Example: "3 warnings · 1 OCR failure".
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The array is indexed by each kind's integer value, so it must hold an entry at all six of
    /// those positions or the lookup throws.
    /// </summary>
    internal static ExportIssueCounts From(int[] byKind) => new(
        Warnings:           byKind[(int)ExportIssueKind.Warning],
        MetadataUnreadable: byKind[(int)ExportIssueKind.MetadataUnreadable],
        OcrFailures:        byKind[(int)ExportIssueKind.OcrFailed],
        LowDiskSpace:       byKind[(int)ExportIssueKind.LowDiskSpace],
        LowMemory:          byKind[(int)ExportIssueKind.LowMemory],
        WorkerFailures:     byKind[(int)ExportIssueKind.WorkerFailure]);
}

/// <summary>Where the job is in verifying its source files.</summary>
public readonly record struct ExportSourceHashing(int Done, int Total, long BytesDone, long BytesTotal)
{
    /// <summary>
    /// A Total of 0 reads as complete at once, and a Done count above Total still reads as
    /// complete.
    /// </summary>
    public bool Complete => Done >= Total;
}
