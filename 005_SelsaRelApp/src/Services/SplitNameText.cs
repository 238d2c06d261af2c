/*
 * Turns wizard state (document counts, split settings, export results) into the chips, rows and
 * lines the Split and name wizard displays, without touching any window or file. Every count
 * passes through Count, which defers to DisplayFormat.Count so plural wording matches the rest of
 * the app, while N formats bare numbers for chip labels. File names shown in the chips come from
 * SplitNameOutputNames.Expand, the same expansion the export uses. ProjectSummary supplies the
 * folder, name and output descriptions that the Review grid reuses. FileNameProblem and
 * IsReservedName form the validation path for a typed combined or portfolio name.
 */
using SelsaRel.App.Dialogs;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>
/// The words the Split and name wizard shows: the fate chips of every step, the
/// count behind each phrase, the file names rule and its examples, and the
/// Review page's rows. Statics over plain values (the counts, and the records
/// the Core resolver and summary already take) so a test pins the wording without
/// a window. Count-bearing text uses the settings-dialog wording:
/// "Count" / "N · Count".
/// </summary>
public static class SplitNameText
{
    /// <summary>
    /// Longest output file name attempted. Windows' legacy 260-character path
    /// limit applies to the whole path, and a red input beats a file that cannot
    /// be written.
    /// </summary>
    public const int MaxFileNameLength = 150;

    /// <summary>The wizard's name for an output: settings, example, generated file.</summary>
    public const string OutputsLabel = "Outputs";

    /// <summary>The naming step's chips: where each document's name comes from, and any collisions the export will fix.</summary>
    public static IReadOnlyList<SplitNameChip> NameChips(SplitNameCounts counts)
    {
        // The document and unnamed chips are always present, so the list starts with both;
        // capacity 3 leaves room for the optional renamed chip. The fourth argument of the unnamed
        // chip is true only while some document lacks a name. With 1 unnamed document the last
        // text ends in "document"; with 0 it ends in "documents".
        var chips = new List<SplitNameChip>(3)
        {
            new(Count(counts.Documents, "document", "documents"),
                $"The project has {Count(counts.Documents, "document", "documents")}; each is exported under its name.",
                Count(counts.Documents, "document", "documents"),
                false, false),
            new($"{N(counts.Unnamed)} unnamed",
                counts.Unnamed == 0
                    ? "Every document has a name (typed in the name box or taken from a bookmark)."
                    : $"{Count(counts.Unnamed, "document has", "documents have")} no name of its own and will be named after its PDF (shown muted in the grid). T names the document on screen.",
                $"{N(counts.Unnamed)} unnamed {(counts.Unnamed == 1 ? "document" : "documents")}",
                counts.Unnamed > 0, false)
        };
        // No chip is added when nothing was renamed, so a project without collisions shows just
        // two chips.
        if (counts.Renamed > 0)
        {
            chips.Add(new SplitNameChip(
                $"{N(counts.Renamed)} renamed to stay unique",
                $"{Count(counts.Renamed, "name was", "names were")} changed to keep them unique within their folder or valid on Windows (\"Name (2)\"); the grid marks them and says why.",
                $"{N(counts.Renamed)} renamed to stay unique",
                false, false));
        }
        return chips;
    }

    /// <summary>The outputs step's chips: which files this export writes, and where (a placeholder when no folder is typed yet).</summary>
    public static IReadOnlyList<SplitNameChip> OutputChips(
        SplitNameSettings settings, string? outputFolder, SplitNameOutputBasis basis)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank or whitespace-only folder shows a placeholder instead of an empty path, and a
        // typed folder is trimmed before it is shown.
        var folder = string.IsNullOrWhiteSpace(outputFolder) ? "<output folder>" : outputFolder.Trim();
        // There is at most one chip per enabled output, in fixed order: per-document PDFs,
        // combined PDF, portfolio. With no output enabled, the list is empty.
        var chips = new List<SplitNameChip>(3);
        if (settings.WriteDocumentPdfs)
        {
            // The folder-per-PDF note appears only for FolderPerSourcePdf; every other layout ends
            // the sentence with a plain full stop.
            chips.Add(new SplitNameChip(
                "PDF per document",
                "One PDF per document, named by its name, in " + folder
                + (settings.Layout == SplitNameLayout.FolderPerSource ? " (a folder per imported PDF)." : "."),
                "Output: PDF per document", false, false));
        }
        if (settings.WriteCombinedPdf)
        {
            // The setting is expanded against the same basis the export uses, and ".pdf" is
            // appended here, so the chip shows the name as it will be written.
            chips.Add(new SplitNameChip(
                "Combined PDF",
                $"One PDF of every document with a bookmark per document: {FileName(settings.CombinedFileName, SplitNameOutput.Combined, basis)}.pdf in {folder}.",
                "Output: combined PDF", false, false));
        }
        if (settings.WritePortfolio)
        {
            chips.Add(new SplitNameChip(
                "Portfolio",
                $"A PDF portfolio with every document embedded: {FileName(settings.PortfolioFileName, SplitNameOutput.Portfolio, basis)}.pdf in {folder}. "
                + "Acrobat and Reader show it as a portfolio; other viewers show its cover page.",
                "Output: PDF portfolio", false, false));
        }
        return chips;
    }

    /// <summary>The folders step's answer: flat or one folder per imported PDF, with an example path.</summary>
    public static SplitNameChip FoldersChip(SplitNameLayout layout) => layout == SplitNameLayout.FolderPerSource
        ? new SplitNameChip(
            "Folder per PDF",
            $"One folder per imported PDF: {FolderExample(layout)}. Names are unique within each folder.",
            "Folders: one per imported PDF", false, false)
        : new SplitNameChip(
            "Flat",
            $"Every document directly in the output folder: {FolderExample(layout)}. Names are unique in it.",
            "Folders: flat", false, false);

    /// <summary>The text step's answer: the choice plus what it means for the chosen text source (no-text fallback when disabled).</summary>
    public static SplitNameChip TextChip(bool exportText, TextSource source) => !exportText
        ? new SplitNameChip("No text", "No text files are written, only PDFs.", "No text files", false, true)
        : source switch
        {
            TextSource.TextLayerOnly => new SplitNameChip(
                "Text, no OCR", "A text file beside each PDF, from the PDF text layer only; scanned pages get no text.", "Text files, no OCR", false, false),
            TextSource.OcrAll => new SplitNameChip(
                "OCR every page", "A text file beside each PDF; every page is OCR'd (the text layer is ignored).", "Text files, OCR on every page", false, false),
            _ => new SplitNameChip(
                "Text + OCR", "A text file beside each PDF, from the PDF text layer; pages without text are OCR'd.", "Text files with OCR", false, false)
        };

    /// <summary>An output's finished file name, as the resolver expands the setting for the given basis.</summary>
    public static string FileName(string? setting, SplitNameOutput output, SplitNameOutputBasis basis)
        => SplitNameOutputNames.Expand(setting, output, basis);

    /// <summary>Why a typed file name is unsafe for the generated "name.pdf", or null when fine.</summary>
    public static string? FileNameProblem(string? name)
    {
        // Checks run in order and the first failure is the message returned. A whitespace-only
        // name counts as empty, "report." fails the dot rule, and "aux.pdf" reaches the reserved
        // check. Only a name that passes all of these is measured: 151 characters fails and 150
        // passes. The name is not trimmed, so surrounding spaces count toward the length.
        if (string.IsNullOrWhiteSpace(name))
            return "Type a file name.";
        if (NumberingChecks.HasInvalidFileNameChars(name))
            return "A file name can't have \\ / : * ? \" < > |.";
        if (name.EndsWith('.'))
            return "A file name can't end with a dot.";
        if (IsReservedName(name))
            return $"Windows keeps \u201c{name}\u201d for a device; choose another name.";
        return name.Length > MaxFileNameLength ? $"Keep the file name to {MaxFileNameLength} characters." : null;
    }

    /// <summary>An example output path for a layout, e.g. "Output\Contract bundle\Master agreement.pdf".</summary>
    public static string FolderExample(SplitNameLayout layout) => layout == SplitNameLayout.FolderPerSource
        ? @"Output\Contract bundle\Master agreement.pdf"
        : @"Output\Master agreement.pdf";

    /// <summary>The Review page's grid: one row per setting, pure text. basis names the stamped page the example output names stand for, the same basis the export renames by.</summary>
    public static IReadOnlyList<(string Setting, string Value)> ReviewRows(
        int producedPages, int excludedPages, string? outputFolder, ExportSettings export,
        SplitNameCounts names, SplitNameOutputBasis basis, string textDescription)
    {
        ArgumentNullException.ThrowIfNull(export);
        // An export without split settings is described with the defaults of a fresh
        // SplitNameSettings rather than failing.
        var split = export.SplitName ?? new SplitNameSettings();
        // A null folder becomes empty and then reads "not set" in the grid, the same as a
        // whitespace-only one.
        var folder = (outputFolder ?? "").Trim();
        // Six rows in fixed order: documents and pages, folder, layout, outputs, text, names. The
        // excluded part is added after a comma only when excludedPages is above zero, and
        // textDescription is shown only when text export is on.
        return
        [
            ("Documents", Count(names.Documents, "document", "documents")
                + " · " + Count(producedPages, "page", "pages")
                + (excludedPages > 0 ? $", {Count(excludedPages, "page", "pages")} excluded" : "")),
            ("Output folder", folder.Length > 0 ? folder : "not set"),
            ("Folders", ProjectSummary.DescribeFolders(split.Layout) + " · e.g. " + FolderExample(split.Layout)),
            (OutputsLabel, OutputsRowValue(split, basis, withNames: true)),
            ("Text", export.ExportText ? "A text file beside each PDF · " + textDescription : "No text files"),
            ("Names", ProjectSummary.DescribeNames(names.Documents, names.Unnamed, names.Renamed))
        ];
    }

    /// <summary>The review grid's Outputs row: what this export writes and where it's named from.</summary>
    public static string OutputsRowValue(SplitNameSettings settings, SplitNameOutputBasis basis, bool withNames)
        => ProjectSummary.DescribeOutputs(settings, basis, withNames) + (settings.TitleIsName ? " · each PDF's title is its name" : "");

    /// <summary>The done page's headline (same plural wording under the settings headings: "Count" / "N · Count").</summary>
    public static string ResultHeadline(ExportResult result, string backgroundSuffix = "")
    {
        ArgumentNullException.ThrowIfNull(result);
        // backgroundSuffix is placed just before the closing full stop; when left empty, the
        // sentence ends straight after the time from DisplayFormat.Elapsed.
        return $"Exported {Count(result.DocumentCount, "document", "documents")} "
            + $"({Count(result.PageCount, "page", "pages")}) in {DisplayFormat.Elapsed(result.Elapsed)}{backgroundSuffix}.";
    }

    /// <summary>The done page's file lines (one per non-empty path).</summary>
    public static IReadOnlyList<string> ResultLines(ExportResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Capacity 4 matches the most lines possible: PDFs, text files, combined PDF and
        // portfolio.
        var lines = new List<string>(4);
        // Each line depends only on its own count or path, so any mix can appear; zero counts and
        // null or empty paths are skipped.
        if (result.ImageFileCount > 0)
            lines.Add($"{Count(result.ImageFileCount, "PDF", "PDFs")} (one per document)");
        if (result.TextFileCount > 0)
            lines.Add($"{Count(result.TextFileCount, "text file", "text files")} beside them");
        if (!string.IsNullOrEmpty(result.CombinedPdfPath))
            lines.Add($"Combined PDF: {result.CombinedPdfPath}");
        if (!string.IsNullOrEmpty(result.PortfolioPath))
            lines.Add($"Portfolio: {result.PortfolioPath}");
        // When every count is zero and both paths are empty, a single line says so, so the done
        // page never shows an empty list.
        if (lines.Count == 0)
            lines.Add("No files were written.");
        return lines;
    }

    /// <summary>The Windows device names the system keeps (plus COM1-9 and LPT1-9), with or without an extension.</summary>
    private static bool IsReservedName(string name)
    {
        // The extension is dropped and trailing spaces trimmed first, so "NUL.txt" and "CON .pdf"
        // both reduce to a reserved stem. Only the last extension is removed, so "con.a.b" leaves
        // "con.a" and passes.
        string stem = Path.GetFileNameWithoutExtension(name).TrimEnd();
        if (stem.ToUpperInvariant() is "CON" or "PRN" or "AUX" or "NUL")
            return true;
        // A numbered device needs exactly four characters ending in 1 to 9: "com1" and "LPT9"
        // match, while "COM0" and "COM10" do not.
        if (stem.Length == 4)
        {
            string prefix = stem[..3].ToUpperInvariant();
            char digit = stem[3];
            if ((prefix == "COM" || prefix == "LPT") && digit is >= '1' and <= '9')
                return true;
        }
        return false;
    }

    /// <summary>
    /// Thousands are grouped in the user's culture; for example, 1234 becomes "1,234" under English
    /// (United States).
    /// </summary>
    private static string N(long value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    private static string Count(long count, string singular, string plural) => DisplayFormat.Count(count, singular, plural);
}
