/*
 * Runs every check on a project snapshot before export and gathers the findings into one
 * ExportValidationResult as errors or warnings, some pointing at a page. Validate sends split-name
 * projects to ValidateSplitName and sends every other project through a fixed sequence of Check
 * methods. Each check adds findings through the shared Issues wrapper instead of stopping early,
 * so the user sees every problem at once. Some checks read the disk: whether the output folder
 * exists and what it holds, and whether source files exist. ValidateMetadataValues is a second
 * pass that re-runs the encoding check on load-file values after the source PDFs' metadata has
 * been read.
 */
using System.Globalization;
using System.IO;
using System.Text;

using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Export;

/// <summary>
///   Checks a project that is about to be exported.
/// </summary>
/// <remarks>
///   Presentation-free: callers render the result. Errors describe anything the export cannot do as this class
///   foresaw it; warnings describe things the export will still do, so they can be checked before running:
///   numbers that won't all be the same length, flags set aside for review, text that will be skipped, and so on.
/// </remarks>
internal static partial class ExportValidator {
  /// <summary>
  /// Caps how many names or paths one message quotes. The counts still cover every case, and List
  /// appends "and N more" for the rest.
  /// </summary>
  private const int MaxListed = 10;
  /// <summary>
  /// Inclusive bounds on the OCR resolution: 150 and 600 pass, while 149 and 601 are errors in
  /// CheckText.
  /// </summary>
  internal const int MinOcrDpi = 150;
  internal const int MaxOcrDpi = 600;

  /// <summary>Checks <paramref name="snapshot"/>; whether text can be written is per machine, so it is passed in.</summary>
  public static ExportValidationResult Validate(ProjectSnapshot snapshot, bool hasTextExtractor,
                                                IPageOcr? ocr, bool hasMetadataReader) {
    // Split-name projects take a separate path entirely, so none of the checks below run for them.
    if (snapshot.Project.Mode == ProjectMode.SplitName) {
      return ValidateSplitName(snapshot, hasTextExtractor, ocr, hasMetadataReader);
    }
    var result = new ExportValidationResult();
    // Issues holds a reference to result.Issues, so every helper that is passed this copy adds to
    // the same list.
    var issues = new Issues(result.Issues);
    ExportSettings settings = snapshot.Project.Export;

    // An empty production is an error, but validation continues so that the other problems are
    // reported in the same pass.
    if (snapshot.Index.IncludedPageCount == 0) {
      issues.Error("There are no pages to produce: nothing is imported, or every page is excluded.");
    }

    // Computed once and passed to every check that depends on it, so they all agree on whether
    // text files will be written.
    bool textExported = WritesText(settings, hasTextExtractor);
    // The order of these calls is the order in which their findings appear in the result.
    CheckOutputLocation(settings, textExported, issues);
    CheckSchemas(snapshot, issues);
    CheckOutputFileNames(snapshot, issues);
    CheckLoadFiles(snapshot, hasMetadataReader, issues);
    CheckMetadata(settings, hasMetadataReader, issues);
    CheckWindows1252(snapshot, textExported, issues);
    CheckStamps(snapshot, issues);
    CheckSources(snapshot, issues);
    CheckText(settings, textExported, ocr, issues);

    // Counts flagged pages over the whole page list, excluded pages included, and remembers the
    // first one so the warning can point at it.
    int flagged = 0;
    int firstFlagged = -1;
    List<PageRecord> pages = snapshot.Project.Pages;
    for (int i = 0; i < pages.Count; i++) {
      // The postfix increment compares the count before it rises, so only the first flagged page
      // is recorded. If pages 3 and 7 are flagged, flagged ends at 2 and firstFlagged at 3.
      if (pages[i].Flagged && flagged++ == 0) {
        firstFlagged = i;
      }
    }
    if (flagged > 0) {
      issues.Warning(Plural(flagged, "page is", "pages are") + " still flagged for review.", firstFlagged);
    }
    // Covers the case where WritesText said no: export is on, but there is neither a text layer
    // nor OCR for every page.
    if (settings.ExportText && !textExported) {
      issues.Warning("Text export is on, but no text extractor is available, so no text files will be written.");
    }
    return result;
  }

  /// <summary>Whether this run will write text files: on, and either there's a text layer or OCR is in use.</summary>
  internal static bool WritesText(ExportSettings settings, bool hasTextExtractor)
    => settings.ExportText && (hasTextExtractor || settings.Ocr.Source == TextSource.OcrAll);

  /// <summary>
  /// Checks the text-source and OCR settings only when OCR will actually run, and consults the
  /// engine last, once the simple range checks have been made.
  /// </summary>
  private static void CheckText(ExportSettings settings, bool textExported,
                                IPageOcr? ocr, Issues issues) {
    OcrSettings ocrSettings = settings.Ocr;
    if (!settings.ExportText) {
      return;     // nothing is written, so none of the OCR settings matter
    }
    // Catches a stored enum value outside the defined ones, and returns so that the comparisons
    // below never see an unknown source.
    if (!Enum.IsDefined(ocrSettings.Source)) {
      issues.Error("Unknown text source (" + (int)ocrSettings.Source + "). Choose the text layer, the text layer " +
                   "with OCR for scanned pages, or OCR for every page.");
      return;
    }
    TextSource source = ocrSettings.Source;
    // With the fallback source and no text extractor, textExported is false, so this also returns.
    // OCR settings are checked only when OCR will run.
    if (source == TextSource.TextLayerOnly || !textExported) {
      return;     // no OCR this run: there are no OCR settings to check, and no OCR engine is needed
    }
    // The message prints the rejected value with invariant formatting, so it reads the same on
    // every culture.
    if (ocrSettings.Dpi is < MinOcrDpi or > MaxOcrDpi) {
      issues.Error("The OCR resolution must be between " + MinOcrDpi + " and " + MaxOcrDpi +
                   " dpi (300 is standard), not " + ocrSettings.Dpi.ToString(CultureInfo.InvariantCulture) + ".");
    }
    // MinTextLayerChars is only consulted by the fallback source, so a negative value is an error
    // only there.
    if (source == TextSource.TextLayerWithOcrFallback && ocrSettings.MinTextLayerChars < 0) {
      issues.Error("The number of text-layer characters below which a page is OCR'd can't be negative " +
                   "(0 never OCRs a page that has a text layer).");
    }
    // Both ends are inclusive: 0 and 100 pass.
    if (ocrSettings.LowConfidenceThreshold is < 0 or > 100) {
      issues.Error("The OCR low-confidence threshold must be between 0 and 100.");
    }
    // Kept in a variable because the engine check below must be skipped when no language was
    // entered.
    bool languagesGiven = !string.IsNullOrWhiteSpace(ocrSettings.Languages);
    if (!languagesGiven) {
      issues.Error("Enter at least one OCR language, such as 'eng' (join several with '+', e.g. 'eng+spa').");
    }
    // A missing engine is an error only here, after the early returns, so it is never raised for
    // the text-layer-only source or when no text is written.
    if (ocr == null) {
      issues.Error("OCR isn't available on this computer (the OCR engine couldn't be loaded), so pages can't be " +
                   "recognised. Choose 'Text layer only' as the text source, or turn off text export.");
      return;     // no engine to have loaded language data, so the engine checks below can't mean anything
    }
    // Dpi equals its clamped value only when it lies within 150 to 600. The engine is asked only
    // when the languages and dpi have passed their own checks, so it never judges values that have
    // already been reported.
    if (languagesGiven && ocrSettings.Dpi == Math.Clamp(ocrSettings.Dpi, MinOcrDpi, MaxOcrDpi)) {
      string? problem = ocr.CheckSettings(ocrSettings);
      if (problem != null) {
        issues.Error(problem);
      }
    }
  }

  /// <summary>
  /// Checks the output folder, volume name and folder names. Only when both the folder and the
  /// volume are usable does it look at the volume folder on disk for files an export would replace.
  /// </summary>
  private static void CheckOutputLocation(ExportSettings settings, bool textExported, Issues issues) {
    // These two flags gate the disk lookup at the end; each is set only on the branch where its
    // value passed every check.
    bool folderUnderstood = false;
    if (string.IsNullOrWhiteSpace(settings.OutputFolder)) {
      issues.Error("Choose an output folder.");
    }
    else if (!Path.IsPathFullyQualified(settings.OutputFolder)) {
      // the common mistake on Windows: a drive-relative path like "D:Productions" resolves against a folder per drive
      issues.Error("The output folder '" + settings.OutputFolder + "' must be a full path, such as D:\\Productions.");
    }
    else {
      folderUnderstood = true;
    }

    bool volumeUnderstood = false;
    if (string.IsNullOrWhiteSpace(settings.VolumeName)) {
      issues.Error("Enter a volume name.");
    }
    else {
      // GetProblem returns a phrase that completes the sentence after the quoted name, or null
      // when the name is acceptable.
      string? problem = FileNameRules.GetProblem(settings.VolumeName);
      if (problem != null) {
        issues.Error("The volume name '" + settings.VolumeName + "' " + problem + ".");
      }
      else {
        volumeUnderstood = true;
      }
    }

    // The text folder matters only when text is written, so it is added conditionally. Inserting
    // it at index 1 keeps the messages in the order images, text, data.
    var folders = new List<(string Role, string Folder)> {
      ("images", settings.ImagesFolderName),
      ("data", settings.DataFolderName),
    };
    if (textExported) {
      folders.Insert(1, ("text", settings.TextFolderName));
    }
    foreach ((string role, string folder) in folders) {
      string? problem = FileNameRules.GetProblem(folder);
      if (problem != null) {
        issues.Error("The " + role + " folder name '" + folder + "' " + problem + ".");
      }
    }
    // Zero is allowed and, as the message says, means no subfolders.
    if (settings.MaxFilesPerFolder < 0) {
      issues.Error("Files per folder can't be negative (use 0 for no subfolders).");
    }

    // Folder-name problems do not block the lookup; only an unusable output folder or volume name
    // does.
    if (!folderUnderstood || !volumeUnderstood) {
      return;                // too vague to look inside
    }
    // The volume folder sits directly under the output folder.
    string volumeFolder = Path.Combine(settings.OutputFolder, settings.VolumeName);
    try {
      // A missing or empty folder has nothing to collide with. EnumerateFileSystemEntries with Any
      // stops at the first entry instead of listing the whole folder.
      if (!Directory.Exists(volumeFolder) || !Directory.EnumerateFileSystemEntries(volumeFolder).Any()) {
        return;              // nothing there for the export to overwrite
      }
      // With overwriting off, any existing content is an error. With it on, the export proceeds
      // but warns which files stay behind.
      if (!settings.OverwriteExisting) {
        issues.Error("The volume folder '" + volumeFolder + "' already exists and isn't empty. Choose another " +
                     "volume name, or allow overwriting existing files.");
        return;
      }
      issues.Warning("The volume folder '" + volumeFolder + "' already contains files. The export replaces its " +
                     "load files and any file it writes again; other files (e.g. PDFs of pages excluded since) " +
                     "are left in place and listed when it finishes.");
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
      // Folder access failures become an error carrying the system's message rather than escaping
      // the validator.
      issues.Error("The volume folder '" + volumeFolder + "' can't be read: " + exception.Message);
    }
  }

  /// <summary>
  /// Checks schema names and each numbering result for rules the user can break: name clashes,
  /// negative starts, padding range, overflowed widths and shared page ids.
  /// </summary>
  private static void CheckSchemas(ProjectSnapshot snapshot, Issues issues) {
    ExportSettings settings = snapshot.Project.Export;

    // Groups the schemas by the name ManifestWriter.SchemaName gives them, ignoring case, so
    // "Bates" and "bates" clash as load-file fields would.
    foreach (var group in snapshot.Project.Schemas
                                  .GroupBy(schema => ManifestWriter.SchemaName(schema.Name), StringComparer.OrdinalIgnoreCase)) {
      if (group.Count() > 1) {
        issues.Error("More than one numbering schema is named '" + group.Key +
                     "'. Schema names must be unique because load-file fields refer to them by name.");
      }
    }
    // This applies only when the JSON manifest is on, since the manifest names every schema.
    if (settings.LoadFile.Json.Enabled && snapshot.Project.Schemas.Any(schema => string.IsNullOrWhiteSpace(schema.Name))) {
      issues.Error("A numbering schema has no name, but the JSON manifest names every schema. " +
                   "Give every numbering schema a name.");
    }

    // Overflow, padding range and the other rules the user can trip over.
    foreach (NumberingResult result in snapshot.Numberings) {
      NumberingSchema schema = result.Schema;
      // The primary schema is recognised by identity with snapshot.Primary, not by comparing
      // names.
      bool isPrimary = ReferenceEquals(result, snapshot.Primary);
      string name = "Schema '" + schema.Name + "'";

      // Source-name schemas use NamePadding for their file-name sequence. Every other level uses
      // StartNumber and Padding, so the two branches check different fields.
      if (schema.Level == NumberingLevel.SourceName) {
        if (schema.NamePadding is < 0 or > 20) {
          issues.Error(name + ": the number of digits of the file-name sequence must be between 0 (no padding) and 20.");
        }
        // Overflow is only a warning because the export still writes longer numbers. Only the sort
        // order or equal length is lost, and LastNumber shows by how much.
        if (result.Overflows) {
          issues.Warning(name + ": file-name sequence numbers run past " + schema.NamePadding + " digits (the last " +
                         "is " + result.LastNumber.ToString(CultureInfo.InvariantCulture) + "), so names won't " +
                         "all sort in order.");
        }
        CheckNameCollisions(result, name, issues);
      }
      else {
        if (schema.StartNumber < 0) {
          issues.Error(name + ": the start number can't be negative.");
        }
        if (schema.Padding is < 0 or > 20) {
          issues.Error(name + ": the number of digits must be between 0 (no padding) and 20.");
        }
        if (result.Overflows) {
          issues.Warning(name + ": numbers run past " + schema.Padding + " digits (the last is " +
                         result.LastNumber.ToString(CultureInfo.InvariantCulture) + "), so ids won't all be the same length.");
        }
      }
      if (result.PageSuffixOverflows) {
        issues.Warning(name + ": page suffixes run past " + schema.PagePadding + " digits (the longest document has " +
                       Plural(result.LongestDocumentPageCount, "page", "pages") + "), so page ids won't all be " +
                       "the same length and won't sort in page order.");
      }
      if (result.AttachmentSuffixOverflows) {
        issues.Warning(name + ": attachment numbers run past " + schema.AttachmentPadding + " digits (a family has " +
                       Plural(result.MostAttachmentsInAFamily, "attachment", "attachments") + "), so attachment " +
                       "ids won't all be the same length and won't sort in order.");
      }
      // How severe shared page ids are depends on the role of the schema: an error for the primary
      // schema when the OPT or one PDF per page needs unique keys, a warning otherwise, and for
      // other schemas a warning only when they stamp.
      if (result.HasDuplicatePageIds) {
        // The reason given in the error names the output that needs unique page ids, depending on
        // the PDF mode.
        string how = settings.PdfMode == PdfOutputMode.PerPage
          ? "one PDF per page needs a unique file name per page"
          : "Opticon image keys must be unique per page";
        if (isPrimary && (settings.LoadFile.Opt.Enabled || settings.PdfMode == PdfOutputMode.PerPage)) {
          issues.Error(name + " (the primary schema) gives every page of a multi-page document the same id, but " +
                       how + ". Turn on the page suffix or use page-level numbering.");
        }
        else if (isPrimary) {
          issues.Warning(name + " gives every page of a multi-page document the same id.");
        }
        else if (schema.Stamp.Enabled) {
          issues.Warning(name + " stamps the same id on every page of a multi-page document.");
        }
      }
    }
  }

  /// <summary>Reports documents that were numbered because other documents have the same name.</summary>
  private static void CheckNameCollisions(NumberingResult numbering, string name, Issues issues) {
    // RenamedDocuments holds document indices. The first one supplies the page the warning points
    // at.
    IReadOnlyList<int> renamed = numbering.RenamedDocuments;
    if (renamed.Count == 0) {
      return;
    }
    // At most MaxListed ids are looked up for the message, while the count in the text covers
    // every renamed document.
    List<string> shown = renamed.Take(MaxListed).Select(numbering.GetDocId).ToList();
    issues.Warning(name + ": " + Plural(renamed.Count, "document was", "documents were") + " numbered to keep names " +
                   "unique, because other documents have the same name: " + List(shown, renamed.Count) + ". Give them " +
                   "titles, or rename the source files, if the names matter.",
                   numbering.Index.Documents[renamed[0]].FirstPage);
  }

  /// <summary>Checks the OPT, DAT and CSV against windows-1252 where that is the encoding they are written in.</summary>
  private static void CheckWindows1252(ProjectSnapshot snapshot, bool textExported, Issues issues) {
    // Checks the OPT's names, the DAT and CSV headers and separators, and then every evaluated
    // field value against each load file whose encoding ExportEncodings reports as limited.
    ExportSettings settings = snapshot.Project.Export;
    LoadFileProfile load = settings.LoadFile;
    DatOptions dat = load.Dat;
    CsvOptions csv = load.Csv;
    OptOptions opt = load.Opt;

    // The OPT rows carry the volume, folder and id names, so they must survive the encoding to match the produced files.
    if (opt.Enabled && ExportEncodings.IsLimited(opt.Encoding)) {
      // OPT keys and paths are built from the primary schema, so only its prefix, suffix and
      // separators are checked here.
      NumberingSchema schema = snapshot.Primary.Schema;
      var names = new List<(string What, string Value)> {
        ("volume name", settings.VolumeName),
        ("path prefix", load.PathPrefix),
        ("images folder name", settings.ImagesFolderName),
        ("primary schema's prefix", schema.Prefix),
        ("primary schema's suffix", schema.Suffix),
      };
      // Separators are checked only when they appear in ids: the page separator when a
      // non-source-name schema adds page suffixes, and the attachment separator at family level.
      if (schema.Level != NumberingLevel.SourceName && schema.IncludePageSuffix) {
        names.Add(("primary schema's page separator", schema.PageSeparator));
      }
      if (schema.Level == NumberingLevel.Family) {
        names.Add(("primary schema's attachment separator", schema.AttachmentSeparator));
      }
      foreach ((string what, string value) in names) {
        // The "is { }" pattern both tests for a non-null result and captures the first character
        // that cannot be encoded, for the message.
        if (ExportEncodings.FirstUnencodable(opt.Encoding, value) is { } unencodable) {
          issues.Error("OPT: the " + what + " '" + value + "' contains '" + unencodable + "', which windows-1252 can't " +
                       "represent, so image keys and paths wouldn't match the produced files. Use UTF-8 for the OPT, or " +
                       "change the " + what + ".");
        }
      }
      // At source-name level the document names themselves become ids, so the first document whose
      // name cannot be encoded is reported, pointing at its first page.
      if (schema.Level == NumberingLevel.SourceName &&
          FirstNamedDocument(snapshot.Primary, id => ExportEncodings.FirstUnencodable(opt.Encoding, id) != null)
            is (int index, string documentId)) {
        issues.Error("OPT: the document name '" + documentId + "' contains '" +
                     ExportEncodings.FirstUnencodable(opt.Encoding, documentId) +
                     "', which windows-1252 can't represent, so image keys and paths wouldn't match the produced files. " +
                     "Use UTF-8 for the OPT.", snapshot.Index.Documents[index].FirstPage);
      }
    }

    // Collects each limited load file with the strings it writes verbatim. A file written in UTF-8
    // never joins this list.
    var limited = new List<(string Kind, string Encoding, IEnumerable<string> HeaderTokens)>();
    // Header names are included only for files that write a header row; the separators are always
    // checked.
    IEnumerable<string> headers = load.Fields.Select(field => field.Header);
    if (dat.Enabled && ExportEncodings.IsLimited(dat.Encoding)) {
      limited.Add(("DAT", dat.Encoding,
                   (dat.IncludeHeader ? headers : Array.Empty<string>())
                     .Concat(new[] {
                       dat.FieldDelimiter, dat.TextQualifier, dat.NewlineReplacement, dat.MultiValueDelimiter,
                     })));
    }
    if (csv.Enabled && ExportEncodings.IsLimited(csv.Encoding)) {
      limited.Add(("CSV", csv.Encoding,
                   (csv.IncludeHeader ? headers : Array.Empty<string>())
                     .Concat(new[] { csv.Delimiter, dat.MultiValueDelimiter })));
    }
    if (limited.Count == 0) {
      return;
    }
    // Each limited file gets at most one header-or-separator error, for its first token that
    // fails.
    foreach ((string kind, string encoding, IEnumerable<string> tokens) in limited) {
      foreach (string token in tokens) {
        if (ExportEncodings.FirstUnencodable(encoding, token) is { } unencodable) {
          issues.Error(kind + ": the header or separator '" + token + "' contains '" + unencodable + "', which windows-1252 can't " +
                       "represent. Use UTF-8 for the " + kind + ", or change it.");
          break;           // one per load file is enough
        }
      }
    }

    // Passing null metadata makes the value check evaluate every field template, not only those
    // that read source metadata.
    CheckWindows1252Values(snapshot, textExported, limited.Select(l => (l.Kind, l.Encoding)).ToList(), null, issues);
  }

  /// <summary>The first document, in order, whose name satisfies <paramref name="match"/>.</summary>
  private static (int Document, string Id)? FirstNamedDocument(NumberingResult numbering,
                                                                Func<string, bool> match) {
    // Walks the documents in index order and asks the numbering for each one's id, stopping at the
    // first match. It returns null when none match, including when there are no documents.
    for (int index = 0; index < numbering.Index.Documents.Count; index++) {
      string id = numbering.GetDocId(index);
      if (match(id)) {
        return (index, id);
      }
    }
    return null;
  }

  /// <summary>
  ///   Checks the values of the load-file fields that use the source PDFs' metadata against the load files' text
  ///   encodings, once <paramref name="metadata"/> has been read.
  /// </summary>
  internal static ExportValidationResult ValidateMetadataValues(ProjectSnapshot snapshot,
                              bool textExported, IReadOnlyDictionary<int, SourceMetadata>? metadata) {
    // Builds a fresh result of its own, meant to run once metadata is available. Only limited DAT
    // and CSV files are considered here; the OPT carries no field values.
    var result = new ExportValidationResult();
    LoadFileProfile load = snapshot.Project.Export.LoadFile;
    var limited = new List<(string Kind, string Encoding)>();
    if (load.Dat.Enabled && ExportEncodings.IsLimited(load.Dat.Encoding)) {
      limited.Add(("DAT", load.Dat.Encoding));
    }
    if (load.Csv.Enabled && ExportEncodings.IsLimited(load.Csv.Encoding)) {
      limited.Add(("CSV", load.Csv.Encoding));
    }
    // With no limited load file there is nothing a value could fail, so the templates are never
    // compiled or evaluated.
    if (limited.Count > 0) {
      CheckWindows1252Values(snapshot, textExported, limited, metadata, new Issues(result.Issues));
    }
    return result;
  }

  /// <summary>
  /// Compiles every field template, evaluates the relevant ones for each document and counts values
  /// holding a character the limited encoding cannot represent. It reports one error per limited
  /// file, quoting the first failure found.
  /// </summary>
  private static void CheckWindows1252Values(ProjectSnapshot snapshot, bool textExported,
                                             List<(string Kind, string Encoding)> limited,
                                             IReadOnlyDictionary<int, SourceMetadata>? metadata,
                                             Issues issues) {
    LoadFileProfile load = snapshot.Project.Export.LoadFile;
    // With no documents there are no values to evaluate.
    if (snapshot.Index.Documents.Count == 0) {
      return;
    }
    // Schema names are passed to the compiler so that templates can refer to schemas by name.
    var ids = snapshot.Numberings.Select(numbering => numbering.Schema.Name).ToArray();

    // With the metadata read, only the templates that use the {METAxxxx} tokens are checked; without it, all are.
    var templates = new List<CompiledLoadFileTemplate?>(load.Fields.Count);
    // A single template that fails to compile stops the whole value check, leaving that failure to
    // the field-pane listing.
    foreach (LoadFileField field in load.Fields) {
      if (!LoadFileTemplate.TryCompile(field.Template, ids, out CompiledLoadFileTemplate? template,
                                       out IReadOnlyList<string>? _)) {
        return;                 // the field-pane error listing reports what a template can't understand
      }
      // The list stays aligned with load.Fields, with null standing for a skipped field, so an
      // index into it is also an index into load.Fields. With metadata read and two fields where
      // only the second uses a METAxxxx token, the list is null then the template.
      templates.Add(metadata is null || template!.UsesAny(LoadFileRecordContext.MetadataTokens) ? template : null);
    }
    // Nothing to evaluate when every field was skipped, which avoids building the layout and the
    // context.
    if (templates.All(template => template is null)) {
      return;
    }
    // One context is reused for all documents; MoveTo repositions it before the templates are
    // evaluated.
    var context = new LoadFileRecordContext(snapshot, new ExportLayout(snapshot), textExported, metadata);

    int failures = 0;
    (int Document, int Field, string Character) reported = default;
    for (int document = 0; document < snapshot.Index.Documents.Count; document++) {
      context.MoveTo(document);
      for (int f = 0; f < templates.Count; f++) {
        if (templates[f] is not { } template) {
          continue;
        }
        // failures counts every failing document and field pair, but the postfix test records only
        // the first one for the example in the message.
        if (ExportEncodings.FirstUnencodable(limited[0].Encoding, template.Evaluate(context)) is { } unencodable &&
            failures++ == 0) {
          reported = (document, f, unencodable);
        }
      }
    }
    if (failures == 0) {
      return;
    }
    // The header is trimmed for display, and the document is named by the primary schema's BegDoc.
    string field_name = load.Fields[reported.Field].Header.Trim();
    int first_page = snapshot.Index.Documents[reported.Document].FirstPage;
    // The advice differs by pass: without metadata the user can change the text, and with it they
    // can leave the source PDF's metadata out.
    string metadata_hint = metadata is null ? "or change the text" : "or leave the source PDF's metadata out of it";
    // The same count and example are repeated for each limited load file.
    foreach ((string kind, string encoding) in limited) {
      issues.Error(kind + ": " + Plural(failures, "value", "values") + " can't be written in windows-1252, e.g. " +
                   "'" + reported.Character + "' in field '" + field_name + "' of " +
                   snapshot.Primary.GetBegDoc(reported.Document) + ". " +
                   "Use UTF-8 for the " + kind + ", " + metadata_hint + ".", first_page);
    }
  }

  /// <summary>
  /// This is only a warning: the export still runs, it just cannot copy the dates.
  /// </summary>
  private static void CheckMetadata(ExportSettings settings, bool hasMetadataReader, Issues issues) {
    if (settings.Metadata.CopyFileDates && !hasMetadataReader) {
      issues.Warning("Copying the source files' dates to the produced PDFs is on, but source metadata can't " +
                     "be read here, so the PDFs keep the dates they are written on.");
    }
  }

  private static string DescribeTokens(IEnumerable<LoadFileToken> tokens)
    => string.Join(", ", tokens.Distinct().Select(token => "{" + LoadFileTemplate.NameOf(token) + "}"));

  // Catches produced file names that are too long for Windows, or that are used more than once.
  private static void CheckOutputFileNames(ProjectSnapshot snapshot, Issues issues) {
    // Walks every image file the layout produces, counting names over 255 characters and, where
    // relevant, names that collide when case is ignored.
    ExportSettings settings = snapshot.Project.Export;
    var layout = new ExportLayout(snapshot);
    // Collisions are skipped only in per-page mode when the primary schema already shares page ids
    // across pages. CheckSchemas reports that case, so it is not reported again here.
    bool checkPdfDuplicatesWithin = settings.PdfMode != PdfOutputMode.PerPage ||
                                    !snapshot.Primary.HasDuplicatePageIds;
    var perPdfNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var duplicateIds = new List<string>();
    int duplicates = 0;
    int tooLong = 0;
    int firstTooLong = -1;
    string? longestTooLong = null;

    // Ordinals follow the layout's production order, so the first long name found is the earliest
    // in that order.
    for (int i = 0; i < layout.ImageFileCount; i++) {
      RelativePath path = layout.GetImagePathByOrdinal(i);
      // Only the file name is measured here, against the 255 limit on a single name, not the full
      // path.
      if (path.FileName.Length > FileNameRules.MaxLength) {
        if (tooLong++ == 0) {
          firstTooLong = i;
        }
        if (longestTooLong is null || path.FileName.Length > longestTooLong.Length) {
          longestTooLong = path.FileName;
        }
      }
      // Keys combine the subfolder and the file name under a case-insensitive set, so "A.pdf" and
      // "a.pdf" in the same subfolder clash. The postfix count keeps growing past MaxListed while
      // the list stops at ten.
      if (checkPdfDuplicatesWithin && !perPdfNames.Add(path.Subfolder + "/" + path.FileName) &&
          duplicates++ < MaxListed) {
        duplicateIds.Add(path.FileName);
      }
    }
    if (tooLong > 0) {
      // An ordinal counts pages in per-page mode and documents otherwise, so it is turned into a
      // page index in the matching way.
      int page = layout.PerPage ? snapshot.Index.PageAtProductionOrdinal(firstTooLong)
                                : snapshot.Index.Documents[firstTooLong].FirstPage;
      // longestTooLong always holds more than 255 characters here, so taking its first 40 for the
      // preview never runs short.
      issues.Error(Plural(tooLong, "produced file name is", "produced file names are") + " longer than " +
                   "255 characters, which Windows can't create (the longest has " +
                   longestTooLong!.Length.ToString(CultureInfo.InvariantCulture) + ": '" +
                   longestTooLong[..40] + "...'). Shorten the document titles or the primary schema's naming.",
                   page);
    }

    // Reported only for modes where checkPdfDuplicatesWithin held.
    if (duplicates > 0) {
      issues.Error(Plural(duplicates, "produced PDF file name is", "produced PDF file names are") + " used " +
                   "more than once (ids differ only by case or by characters not allowed in file names): " +
                   List(duplicateIds, duplicates) + ".");
    }
  }

  /// <summary>
  ///   Reports page notes that a load-file field would export, which this version doesn't show; they're counted
  ///   rather than listed.
  /// </summary>
  private static void CheckHiddenNotes(ProjectSnapshot snapshot, string notesField, Issues issues) {
    List<PageRecord> pages = snapshot.Project.Pages;
    int withNotes = 0;
    foreach (DocumentUnit document in snapshot.Index.Documents) {
      foreach (int p in document.PageIndices) {
        if (!string.IsNullOrWhiteSpace(pages[p].Note)) {
          withNotes++;
        }
      }
    }
    if (withNotes > 0) {
      issues.Warning("Load-file " + notesField + " exports page notes, which this version doesn't show: " +
                     Plural(withNotes, "page has a note", "pages have notes") + " you can't see or edit here. Remove " +
                     "{NOTES} from the field to leave them out of the load file.");
    }
  }

  private static void CheckEncoding(string kind, string encoding, Issues issues) {
    if (!ExportEncodings.IsKnown(encoding)) {
      issues.Error(kind + ": unknown encoding '" + encoding + "'. Use utf-8, utf-16 or windows-1252.");
    }
  }

  /// <summary>
  /// Collects every enabled schema stamp and every endorsement that has text, then warns once for
  /// each page position used by more than one of them.
  /// </summary>
  private static void CheckStamps(ProjectSnapshot snapshot, Issues issues) {
    var stamped = new List<(string What, StampPosition Position)>();
    foreach (NumberingSchema schema in snapshot.Project.Schemas.Where(schema => schema.Stamp.Enabled)) {
      stamped.Add(("schema '" + schema.Name + "'", schema.Stamp.Position));
    }
    List<Endorsement> endorsements = snapshot.Project.Export.Endorsements;
    for (int i = 0; i < endorsements.Count; i++) {
      Endorsement endorsement = endorsements[i];
      if (!endorsement.Enabled) {
        continue;
      }
      // An endorsement without text is warned about and left out of the overlap check. The number
      // shown counts from 1.
      if (string.IsNullOrWhiteSpace(endorsement.Text)) {
        issues.Warning("Endorsement " + (i + 1) + " is turned on but has no text, so it will be skipped.");
      }
      else {
        stamped.Add(("endorsement '" + endorsement.Text.Trim() + "'", endorsement.Position));
      }
    }
    // Grouping by position reports three stamps at the bottom right as a single warning joined
    // with "and".
    foreach (var clash in stamped.GroupBy(stamp => stamp.Position)
                                 .Where(group => group.Count() > 1)) {
      issues.Warning("The stamps for " + string.Join(" and ", clash.Select(stamp => stamp.What)) + " are all at the " +
                     Describe(clash.Key) + " and would overlap.");
    }
  }

  /// <summary>
  /// Cross-checks included pages against the project's sources, for files that are missing on disk
  /// and for source ids that no source file matches.
  /// </summary>
  private static void CheckSources(ProjectSnapshot snapshot, Issues issues) {
    UnitizationProject project = snapshot.Project;
    // Only sources with at least one included page matter, so sources whose pages are all excluded
    // are never looked for on disk.
    var includedSources = new HashSet<int>();
    foreach (PageRecord page in project.Pages) {
      if (!page.Excluded) {
        includedSources.Add(page.SourceId);
      }
    }
    var missing = new List<string>();
    int missingCount = 0;
    foreach (SourceFile source in project.Sources) {
      // Remove both tests membership and takes the id out of the set, so afterwards the set holds
      // only ids with no SourceFile. A second source with the same id is skipped because its id is
      // already gone.
      if (includedSources.Remove(source.Id) && !File.Exists(source.Path) && missingCount++ < MaxListed) {
        missing.Add(source.Path);
      }
    }
    if (missingCount > 0) {
      issues.Error(Plural(missingCount, "source file can't", "source files can't") + " be found: " +
                   List(missing, missingCount) + ". Relink or restore them before exporting.");
    }
    // Leftover ids are listed in ascending order.
    if (includedSources.Count > 0) {
      issues.Error("Some pages refer to source files that aren't in the project (source id " +
                   string.Join(", ", includedSources.Order()) + ").");
    }
  }

  /// <summary>
  /// Values without a case fall back to the enum's own name.
  /// </summary>
  private static string Describe(StampPosition position)
    => position switch {
      StampPosition.BottomRight => "bottom right",
      StampPosition.BottomCenter => "bottom centre",
      StampPosition.BottomLeft => "bottom left",
      StampPosition.TopRight => "top right",
      StampPosition.TopCenter => "top centre",
      StampPosition.TopLeft => "top left",
      _ => position.ToString(),
    };

  /// <summary>
  /// Formats the count with group separators under the invariant culture: Plural(1234, "page",
  /// "pages") gives "1,234 pages", and a count of 1 takes the singular.
  /// </summary>
  private static string Plural(int count, string singular, string plural)
    => count.ToString("N0", CultureInfo.InvariantCulture) + " " + (count == 1 ? singular : plural);

  /// <summary>
  /// With ten names shown and a total of 13, this gives the ten names joined by commas followed by
  /// " and 3 more".
  /// </summary>
  private static string List(List<string> shown, int total)
    => string.Join(", ", shown) + (total > shown.Count ? $" and {total - shown.Count} more" : string.Empty);

  // --- split by document name ---------------------------------------------------------------

  private static ExportValidationResult ValidateSplitName(ProjectSnapshot snapshot, bool hasTextExtractor,
                                                          IPageOcr? ocr, bool hasMetadataReader) {
    // Mirrors Validate for split-name projects, using fewer checks and checks of its own for
    // document file names, paths, output names and existing files.
    var result = new ExportValidationResult();
    var issues = new Issues(result.Issues);
    ExportSettings settings = snapshot.Project.Export;
    // A project without split-name settings is checked against default settings instead of
    // failing.
    SplitNameSettings split = settings.SplitName ?? new SplitNameSettings();

    if (snapshot.Index.IncludedPageCount == 0) {
      issues.Error("There are no pages to export: nothing is imported, or every page is excluded.");
    }

    bool textExported = WritesText(settings, hasTextExtractor);
    bool locationKnown = false;
    if (string.IsNullOrWhiteSpace(settings.OutputFolder)) {
      issues.Error("Choose an output folder.");
    }
    else if (!Path.IsPathFullyQualified(settings.OutputFolder)) {
      issues.Error("The output folder '" + settings.OutputFolder + "' must be a full path, such as D:\\Contracts.");
    }
    else {
      locationKnown = true;
    }
    // At least one of the three outputs must be chosen, or the export would write no PDF at all.
    if (!split.WriteDocumentPdfs && !split.WriteCombinedPdf && !split.WritePortfolio) {
      issues.Error("Choose at least one output: a PDF per document, the combined PDF or the PDF portfolio.");
    }
    // File-level checks need a usable output folder and at least one document; otherwise paths
    // cannot be measured.
    if (locationKnown && snapshot.Index.Documents.Count > 0) {
      CheckSplitNameFiles(snapshot, split, textExported, issues);
    }
    // Only a warning above 10,000 included pages; the message explains the cost.
    if (split.WriteCombinedPdf && snapshot.Index.IncludedPageCount > 10000) {
      issues.Warning("The combined PDF will have " + Plural(snapshot.Index.IncludedPageCount, "page", "pages") +
                     ". It is put together in memory before it is saved, so it may need several GB of memory and " +
                     "take a while; a PDF per document or the portfolio needs far less.");
    }
    // Metadata, sources and text are checked exactly as for other projects.
    CheckMetadata(settings, hasMetadataReader, issues);
    CheckSources(snapshot, issues);
    CheckText(settings, textExported, ocr, issues);

    // The same flagged-page count as in Validate: every flagged page is counted and the first is
    // pointed at.
    int flagged = 0;
    int firstFlagged = -1;
    List<PageRecord> pages = snapshot.Project.Pages;
    for (int i = 0; i < pages.Count; i++) {
      if (pages[i].Flagged && flagged++ == 0) {
        firstFlagged = i;
      }
    }
    if (flagged > 0) {
      issues.Warning(Plural(flagged, "page is", "pages are") + " still flagged for review.", firstFlagged);
    }
    if (settings.ExportText && !textExported) {
      issues.Warning("Text export is on, but no text extractor is available, so no text files will be written.");
    }
    return result;
  }

  /// <summary>
  ///   Whether the output files will work as files: do the names make legal file names, do the paths stay within
  ///   Windows's path limit, will files replace each other, and which are already in the output folder.
  /// </summary>
  private static void CheckSplitNameFiles(ProjectSnapshot snapshot, SplitNameSettings split,
                                          bool textExported, Issues issues) {
    // Checks each document's name and path, resolves the combined and portfolio names, finds
    // clashes between outputs, with document PDFs and with the export log, then lists existing
    // files and reports renamed or unnamed documents.
    ExportSettings settings = snapshot.Project.Export;
    IReadOnlyList<DocumentUnit> documents = snapshot.Index.Documents;
    var layout = new ExportLayout(snapshot);
    IReadOnlyList<DocumentName> names = layout.Names;   // the cached names the export writes from
    string output = settings.OutputFolder;
    // Document names become file names when document PDFs or text files are written.
    bool writesDocuments = split.WriteDocumentPdfs || textExported;

    var invalid = new List<string>();
    int invalidCount = 0;
    int firstInvalid = -1;
    // stem is the length of the output folder without trailing slashes plus one for the separator.
    // It adds 16 more only when the portfolio is written without document PDFs.
    int stem = output.TrimEnd('\\', '/').Length + 1 +
               (!split.WriteDocumentPdfs && split.WritePortfolio ? 16 : 0);
    var tooLong = new List<string>();
    int tooLongCount = 0;
    int firstTooLong = -1;
    int longestPath = 0;
    // The loop runs only when some output uses the document names; otherwise there is nothing to
    // measure.
    for (int d = 0; d < names.Count && (writesDocuments || split.WritePortfolio); d++) {
      DocumentName name = names[d];
      // The first problem found wins: the name, then the folder if there is one, then the length.
      // A name of 252 characters plus ".pdf" reaches 256 and fails.
      string? problem = FileNameRules.GetProblem(name.Name) ?? (name.Folder.Length > 0 ? FileNameRules.GetProblem(name.Folder) : null) ??
                        (name.Name.Length + ".pdf".Length > FileNameRules.MaxLength
                           ? "is longer than 251 characters"
                           : null);
      if (problem != null) {
        if (invalidCount++ == 0) {
          firstInvalid = documents[d].FirstPage;
        }
        if (invalid.Count < MaxListed) {
          invalid.Add("'" + Describe(name) + "' (" + problem + ")");
        }
        // A name that is invalid is not measured for path length as well, so each document lands
        // in at most one list.
        continue;
      }
      // Example: output "D:\Out\" trims to 6 characters, giving a stem of 7. A folder of 9
      // characters adds 10, and a name of 240 plus ".pdf" adds 244, for 261, over 259.
      int used = stem + (name.Folder.Length > 0 ? name.Folder.Length + 1 : 0) +
                 name.Name.Length + ".pdf".Length;
      if (used > 259) {
        if (tooLongCount++ == 0) {
          firstTooLong = documents[d].FirstPage;
        }
        longestPath = Math.Max(longestPath, used);
        if (tooLong.Count < MaxListed) {
          tooLong.Add(Describe(name));
        }
      }
    }
    if (invalidCount > 0) {
      issues.Error(Plural(invalidCount, "document's name can't", "documents' names can't") + " be used as a file " +
                   "name on Windows: " + List(invalid, invalidCount) + ". Rename " +
                   (invalidCount == 1 ? "it" : "them") + ".", firstInvalid);
    }
    if (tooLongCount > 0) {
      issues.Error("The full path of " + Plural(tooLongCount, "document's file", "documents' files") +
                   " would be longer than the 259 " +
                   "characters Windows allows (the longest has " + longestPath.ToString(CultureInfo.InvariantCulture) + "): " +
                   List(tooLong, tooLongCount) + ". Shorten " +
                   (tooLongCount == 1 ? "its name" : "their names") + ", " +
                   "or choose an output folder with a shorter path.", firstTooLong);
    }

    // Holds only the outputs whose names and paths passed, so the clash checks below compare
    // usable names only.
    var outputs = new List<(string Name, string FileName)>();
    SplitNameOutputBasis basis = SplitNameOutputBasis.Of(snapshot.Project);
    // Checks one optional output: it resolves the configured name, tests it as a file name and
    // tests its full path, adding it to outputs only if both are fine.
    void CheckOutput(bool wanted, string label, string setting, SplitNameOutput which) {
      if (!wanted) {
        return;
      }
      string resolved = SplitNameOutputNames.Resolve(SplitNameOutputNames.SettingOf(split, which), which, basis,
                                                     out string? nameProblem);
      // When the resolver found nothing wrong, the length rule is applied, using the same
      // 251-character limit as for documents.
      nameProblem ??= resolved.Length + ".pdf".Length > FileNameRules.MaxLength
        ? "is longer than 251 characters" : null;
      if (nameProblem != null) {
        issues.Error("The " + label + "'s name '" + resolved + "' " + nameProblem +
                     ". Change it in the name box under Outputs or in the export settings (" + setting + ").");
        return;                // its path wouldn't add to anything useful
      }
      // The combined PDF and the portfolio sit directly in the output folder, so the stem here
      // adds only one separator.
      if (output.TrimEnd('\\', '/').Length + 1 + resolved.Length + ".pdf".Length > 259) {
        issues.Error("The full path of the " + label + " (" + resolved + ".pdf" +
                     ") would be longer than the 259" +
                     " characters Windows allows. Shorten its name, or choose an output folder with a shorter path.");
        return;
      }
      outputs.Add((label, resolved + ".pdf"));
    }
    CheckOutput(split.WriteCombinedPdf, "combined PDF", "combined PDF name", SplitNameOutput.Combined);
    CheckOutput(split.WritePortfolio, "PDF portfolio", "portfolio name", SplitNameOutput.Portfolio);
    // The clash can only happen when both outputs survived their checks.
    if (outputs.Count == 2 && string.Equals(outputs[0].FileName, outputs[1].FileName, StringComparison.OrdinalIgnoreCase)) {
      issues.Error("The combined PDF and the PDF portfolio are both named " + outputs[0].FileName + ". Give them " +
                   "different names in the name boxes under Outputs or in the export settings.");
    }

    // The log's file name comes from the project name; text files beside it could take the same
    // name.
    string logName = SplitNameOutputs.LogFileName(snapshot.Project.Name);
    foreach ((string label, string fileName) in outputs) {
      // a PDF of a document with no subfolder sits beside the combined PDF or the portfolio
      for (int d = 0; d < names.Count && split.WriteDocumentPdfs; d++) {
        // Only documents without a subfolder share a folder with the outputs. The first clash for
        // each output is reported.
        if (names[d].Folder.Length == 0 && string.Equals(names[d].Name + ".pdf", fileName,
                                                          StringComparison.OrdinalIgnoreCase)) {
          issues.Error("The " + label + " is named " + fileName + ", like the PDF of the document '" + names[d].Name +
                       "'. Rename the document, or give the " + label + " another name under Outputs or in " +
                       "the export settings.", documents[d].FirstPage);
          break;
        }
      }
    }
    // a text file of a document with no subfolder sits beside the export log
    for (int d = 0; d < names.Count && textExported; d++) {
      // Only the first document whose text file would carry the log's name is reported.
      if (names[d].Folder.Length == 0 && string.Equals(names[d].Name + ".txt", logName,
                                                        StringComparison.OrdinalIgnoreCase)) {
        issues.Error("The document '" + names[d].Name + "' has the export log's name (" + logName + "), so its " +
                     "text file would be overwritten by the log. Rename the document.", documents[d].FirstPage);
        break;
      }
    }

    // Runs after the output names are settled, so it looks only for outputs that will really be
    // written.
    CheckExistingFiles(snapshot, layout, split, textExported, outputs, logName, issues);

    var untyped = new List<string>();
    int untypedCount = 0;
    int firstUntyped = -1;
    var adjusted = new List<string>();
    int adjustedCount = 0;
    int firstAdjusted = -1;
    // Unnamed and adjusted documents are counted independently, so one document can appear in both
    // warnings.
    for (int d = 0; d < names.Count; d++) {
      if (!names[d].IsTyped) {
        if (untypedCount++ == 0) {
          firstUntyped = documents[d].FirstPage;
        }
        if (untyped.Count < MaxListed) {
          untyped.Add(Describe(names[d]));
        }
      }
      if (names[d].WasAdjusted) {
        if (adjustedCount++ == 0) {
          firstAdjusted = documents[d].FirstPage;
        }
        if (adjusted.Count < MaxListed) {
          // An adjusted name shows its note, when it has one, in parentheses.
          adjusted.Add(names[d].Note is { } note ? Describe(names[d]) + " (" + note + ")" : Describe(names[d]));
        }
      }
    }
    if (untypedCount > 0) {
      issues.Warning(Plural(untypedCount, "document has", "documents have") + " no name, so " +
                     (untypedCount == 1 ? "it is" : "each is") + " named after " +
                     (untypedCount == 1 ? "its" : "their") + " source file: " + List(untyped, untypedCount) + ".",
                     firstUntyped);
    }
    if (adjustedCount > 0) {
      issues.Warning(Plural(adjustedCount, "name was", "names were") + " changed to keep " + (adjustedCount == 1 ? "it" : "them") +
                     " unique or valid: " + List(adjusted, adjustedCount) + ".", firstAdjusted);
    }
    if (split.WritePortfolio) {
      // PortfolioNames returns names aligned with documents, so renamed indices pick both the new
      // name and the first page of the first renamed document.
      string[] portfolioNames = SplitNameOutputs.PortfolioNames(names, out List<int> renamed);
      if (renamed.Count > 0) {
        issues.Warning("In the PDF portfolio, which has no folders, " + Plural(renamed.Count, "document is", "documents are") +
                       " numbered to keep names unique: " +
                       List(renamed.Take(MaxListed).Select(d => portfolioNames[d]).ToList(), renamed.Count) + ".",
                       documents[renamed[0]].FirstPage);
      }
    }
  }

  /// <summary>
  ///   Lists which of the export's output files are already in their folders, so the overwrite question is
  ///   asked before exporting rather than after. Files the export writes are replaced, so they are reported as
  ///   a warning, or an error when overwriting existing files is turned off.
  /// </summary>
  private static void CheckExistingFiles(ProjectSnapshot snapshot, ExportLayout layout,
                                         SplitNameSettings split, bool textExported,
                                         List<(string Name, string FileName)> outputs, string logName,
                                         Issues issues) {
    // Looks for every document PDF and text file, both combined outputs and the log, in their
    // folders. Any match is an error with overwriting off and a warning with it on.
    ExportSettings settings = snapshot.Project.Export;
    string output = settings.OutputFolder;
    IReadOnlyList<DocumentName> names = layout.Names;
    // Caches each folder's file names, ignoring case, so each folder is listed at most once
    // however many documents it holds.
    var existing = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    try {
      // A missing output folder means no file can already exist.
      if (!Directory.Exists(output)) {
        return;
      }
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
      return;            // an unreadable folder can't be reported on; the export will say why it can't write to it
    }
    var found = new List<string>();
    int count = 0;
    int firstPage = -1;
    // A folder that is missing or cannot be listed caches an empty set, so its files simply count
    // as not present.
    HashSet<string> FilesIn(string folder) {
      if (existing.TryGetValue(folder, out HashSet<string>? files)) {
        return files;
      }
      files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      try {
        // An empty folder name stands for the output folder itself.
        string folderPath = folder.Length == 0 ? output : Path.Combine(output, folder);
        if (Directory.Exists(folderPath)) {
          foreach (string file in Directory.EnumerateFiles(folderPath)) {
            files.Add(Path.GetFileName(file));
          }
        }
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
        // Can't list what's there: let the export find out and report it.
      }
      existing[folder] = files;
      return files;
    }
    // Counts every hit and keeps the first page and at most MaxListed paths. A root file is shown
    // by its bare name.
    void Look(string folder, string fileName, int page) {
      if (FilesIn(folder).Contains(fileName)) {
        if (count++ == 0) {
          firstPage = page;
        }
        if (found.Count < MaxListed) {
          found.Add(folder.Length == 0 ? fileName : Path.Combine(folder, fileName));
        }
      }
    }
    // Documents are looked at before the shared outputs, so when a document file exists the first
    // page points at a document.
    for (int d = 0; d < names.Count; d++) {
      int firstPageOfDocument = snapshot.Index.Documents[d].FirstPage;
      if (split.WriteDocumentPdfs) {
        Look(names[d].Folder, names[d].Name + ".pdf", firstPageOfDocument);
      }
      if (textExported) {
        Look(names[d].Folder, names[d].Name + ".txt", firstPageOfDocument);
      }
    }
    // Combined outputs and the log pass -1 because they belong to no page.
    foreach ((string _, string fileName) in outputs) {
      Look(string.Empty, fileName, -1);
    }
    Look(string.Empty, logName, -1);
    if (count == 0) {
      return;
    }
    int? firstPageOrNull = firstPage < 0 ? null : firstPage;    // an output file's own row has nothing to point at
    // The same set of files produces either an error or a warning, depending on the overwrite
    // setting.
    if (!settings.OverwriteExisting) {
      issues.Error(Plural(count, "file the export writes is", "files the export writes are") + " already in the " +
                   "output folder: " + List(found, count) + ". Choose another output folder, or allow overwriting " +
                   "existing files.", firstPageOrNull);
    }
    else {
      issues.Warning(Plural(count, "file in the output folder is", "files in the output folder are") + " replaced " +
                     "by this export: " + List(found, count) + ".", firstPageOrNull);
    }
  }

  /// <summary>How a document is named in messages: its folder, if any, and its name.</summary>
  private static string Describe(DocumentName name)
    => name.Folder.Length == 0 ? name.Name : name.Folder + "\\" + name.Name;

  /// <summary>Collects problems as they are found, with an optional pointer to the page behind one.</summary>
  private readonly struct Issues {
    /// <summary>
    /// This is the result's own list, so every copy of this struct adds to the same result.
    /// </summary>
    private readonly List<ValidationIssue> issues;

    /// <param name="list">Where the problems found are reported.</param>
    public Issues(List<ValidationIssue> list) {
      this.issues = list;
    }

    /// <summary>
    /// The page index is optional; leaving it out creates an issue that points at no page.
    /// </summary>
    public void Error(string message, int? pageIndex = null)
      => this.issues.Add(new(IssueSeverity.Error, message, pageIndex));

    public void Warning(string message, int? pageIndex = null)
      => this.issues.Add(new(IssueSeverity.Warning, message, pageIndex));
  }
}
