/*
 * The load-file checks: every field needs a header and a template the template language
 * understands against the project's schema names, the headers must differ, the base date format
 * must be usable when a date token relies on it, and source-metadata tokens are only filled where
 * metadata can be read.
 */
using SelsaRel.Core.Editing;

namespace SelsaRel.Core.Export;

internal static partial class ExportValidator {
  /// <summary>Checks the DAT/CSV fields' headers and templates, when a load file that writes them is on.</summary>
  private static void CheckLoadFiles(ProjectSnapshot snapshot, bool hasMetadataReader, Issues issues) {
    LoadFileProfile load = snapshot.Project.Export.LoadFile;
    if (!load.Dat.Enabled && !load.Csv.Enabled) {
      return;
    }
    string[] schemaNames = snapshot.Numberings.Select(numbering => numbering.Schema.Name).ToArray();
    var headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var metadataTokens = new List<LoadFileToken>();
    bool defaultDates = false;
    for (int f = 0; f < load.Fields.Count; f++) {
      LoadFileField field = load.Fields[f];
      string header = field.Header.Trim();
      string label = header.Length > 0 ? "Load-file field '" + header + "'" : "Load-file field " + (f + 1);
      if (header.Length == 0) {
        issues.Error(label + " has no header. Give every field a name.");
      }
      else if (!headers.Add(header)) {
        issues.Error("More than one load-file field is named '" + header + "'. Field names must be unique.");
      }
      if (!LoadFileTemplate.TryCompile(field.Template, schemaNames, out CompiledLoadFileTemplate? template,
                                       out IReadOnlyList<string> errors)) {
        issues.Error(label + ": " + string.Join(" ", errors));
        continue;
      }
      metadataTokens.AddRange(template.TokensAmong(LoadFileRecordContext.MetadataTokens));
      defaultDates |= template.UsesDefaultDateFormat();
    }
    if (defaultDates && !LoadFileTemplate.IsValidDateFormat(load.DateFormat)) {
      issues.Error("The load-file date format '" + load.DateFormat + "' isn't a valid date format " +
                   "(e.g. MM/dd/yyyy or yyyy-MM-dd HH:mm:ss).");
    }
    if (metadataTokens.Count > 0 && !hasMetadataReader) {
      issues.Warning("Load-file fields use " + DescribeTokens(metadataTokens) + ", but source metadata can't be " +
                     "read here, so those values will be empty.");
    }
  }
}
