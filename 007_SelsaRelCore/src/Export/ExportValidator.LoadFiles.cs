/*
 * The load-file checks: each load file that is on names an encoding the export can write, every
 * field's template must be one the template language understands against the project's schema
 * names, and tokens that read the source PDFs' metadata are only filled where that metadata can be
 * read.
 */
using System.Globalization;
using SelsaRel.Core.Editing;

namespace SelsaRel.Core.Export;

internal static partial class ExportValidator {
  /// <summary>
  /// Checks the encodings of the load files that are on, and the fields' templates when a DAT, CSV
  /// or manifest that writes them is on.
  /// </summary>
  private static void CheckLoadFiles(ProjectSnapshot snapshot, bool hasMetadataReader, Issues issues) {
    LoadFileProfile load = snapshot.Project.Export.LoadFile;
    if (load.Dat.Enabled) {
      CheckEncoding("DAT", load.Dat.Encoding, issues);
    }
    if (load.Opt.Enabled) {
      CheckEncoding("OPT", load.Opt.Encoding, issues);
    }
    if (load.Csv.Enabled) {
      CheckEncoding("CSV", load.Csv.Encoding, issues);
    }
    if (!load.Dat.Enabled && !load.Csv.Enabled && !load.Json.Enabled) {
      return;
    }
    string[] schemaNames = snapshot.Numberings.Select(numbering => numbering.Schema.Name).ToArray();
    var metadataTokens = new List<LoadFileToken>();
    for (int f = 0; f < load.Fields.Count; f++) {
      LoadFileField field = load.Fields[f];
      // A field without a header is named by its position, counting from 1.
      string label = field.Header.Trim() is { Length: > 0 } header ? "'" + header + "'" : (f + 1).ToString(CultureInfo.InvariantCulture);
      if (!LoadFileTemplate.TryCompile(field.Template, schemaNames, out CompiledLoadFileTemplate? template,
                                       out IReadOnlyList<string> errors)) {
        issues.Error("Load-file field " + label + ": " + string.Join(" ", errors));
        continue;
      }
      metadataTokens.AddRange(template.TokensAmong(LoadFileRecordContext.MetadataTokens));
    }
    if (metadataTokens.Count > 0 && !hasMetadataReader) {
      issues.Warning("Load-file fields use " + DescribeTokens(metadataTokens) + ", but source metadata can't be " +
                     "read here, so those values will be empty.");
    }
  }
}
