/*
 * Streams a production manifest as one JSON object through a single Utf8JsonWriter, in a fixed
 * section order: generator, export settings, numbering schemas, field map, field format, counts,
 * sources, families with their documents and pages, excluded pages, load files, leftovers and
 * warnings. Write creates a Run, which precomputes encoded field names, field kinds and schema
 * keys once, then walks the project snapshot's index and the caller's digest tables, which must
 * line up with it by position. The writer flushes to the stream whenever pending output reaches a
 * fixed threshold, and records the largest pending size it saw. Cancellation is checked before
 * each document and inside long page lists, and size or digest entries that are missing for a
 * produced file throw.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Export;

/// <summary>
/// Serialises the structured half of a production: the manifest document.
/// </summary>
/// <remarks>
/// The writer always uses <see cref="Utf8JsonWriter"/>. Every property name is prepared once
/// as a <see cref="JsonEncodedText"/>, and every string value is escaped by the framework.
/// The document is emitted in a single pass and flushed to the stream as it grows, so no
/// element is built in memory.
/// </remarks>
internal static class ManifestWriter
{
    /// <summary>
    /// The number of pending bytes at which per-document output is handed to the sink, so
    /// that manifest memory never grows with the number of documents in the project.
    /// </summary>
    internal const int FlushThreshold = 64 * 1024;

    /// <summary>
    /// Collects the largest number of manifest bytes held pending by a write, for tests
    /// that watch production.
    /// </summary>
    /// <remarks>
    /// Ordinary production never installs a cell. A test cell must be installed on the
    /// calling task before the write, because an <see cref="AsyncLocal{T}"/> value flows
    /// only to work started after it was set.
    /// </remarks>
    internal static readonly AsyncLocal<StrongBox<long>?> MaxBytesPendingProbe = new();

    /// <summary>
    /// The relaxed encoder still escapes quotes, backslashes and control characters, but it leaves
    /// non-ASCII and HTML-sensitive characters as they are, so names and paths stay readable in the
    /// output.
    /// </summary>
    private static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

    /// <summary>
    /// Writes the whole manifest for <paramref name="input"/> to <paramref name="stream"/>.
    /// </summary>
    public static ManifestWriteStats Write(Stream stream, ManifestInput input, Action<int>? documentDone,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(input);
        // The Run holds all per-write state, so concurrent writes share nothing except the static
        // encoded names.
        var run = new Run(stream, input, documentDone, cancellationToken);
        run.WriteAll();
        // The probe is read only after WriteAll returns, so a write that throws, for example on
        // cancellation, reports nothing.
        StrongBox<long>? probe = MaxBytesPendingProbe.Value;
        // Taking the maximum with the cell's current value lets one cell collect the largest peak
        // across several writes.
        if (probe is not null) probe.Value = Math.Max(probe.Value, run.MaxBytesPending);
        return new ManifestWriteStats(run.BytesWritten, run.MaxBytesPending);
    }

    private static class N
    {
        internal static readonly JsonEncodedText Format = Name("format");
        internal static readonly JsonEncodedText FormatVersion = Name("formatVersion");
        internal static readonly JsonEncodedText Generator = Name("generator");
        internal static readonly JsonEncodedText Name_ = Name("name");
        internal static readonly JsonEncodedText Version = Name("version");
        internal static readonly JsonEncodedText Build = Name("build");
        internal static readonly JsonEncodedText Export = Name("export");
        internal static readonly JsonEncodedText StartedUtc = Name("startedUtc");
        internal static readonly JsonEncodedText FinishedUtc = Name("finishedUtc");
        internal static readonly JsonEncodedText Project = Name("project");
        internal static readonly JsonEncodedText Path = Name("path");
        internal static readonly JsonEncodedText VolumeName = Name("volumeName");
        internal static readonly JsonEncodedText OutputFolder = Name("outputFolder");
        internal static readonly JsonEncodedText VolumeFolder = Name("volumeFolder");
        internal static readonly JsonEncodedText Folders = Name("folders");
        internal static readonly JsonEncodedText Images = Name("images");
        internal static readonly JsonEncodedText Text = Name("text");
        internal static readonly JsonEncodedText Data = Name("data");
        internal static readonly JsonEncodedText PdfMode = Name("pdfMode");
        internal static readonly JsonEncodedText FilesPerFolder = Name("filesPerFolder");
        internal static readonly JsonEncodedText LoadFileProfile = Name("loadFileProfile");
        internal static readonly JsonEncodedText Hashing = Name("hashing");
        internal static readonly JsonEncodedText StampCheck = Name("stampCheck");
        internal static readonly JsonEncodedText ProducedFiles = Name("producedFiles");
        internal static readonly JsonEncodedText Sources = Name("sources");
        internal static readonly JsonEncodedText Numbering = Name("numbering");
        internal static readonly JsonEncodedText PrimarySchema = Name("primarySchema");
        internal static readonly JsonEncodedText Schemas = Name("schemas");
        internal static readonly JsonEncodedText Primary = Name("primary");
        internal static readonly JsonEncodedText Level = Name("level");
        internal static readonly JsonEncodedText Prefix = Name("prefix");
        internal static readonly JsonEncodedText Suffix = Name("suffix");
        internal static readonly JsonEncodedText StartNumber = Name("startNumber");
        internal static readonly JsonEncodedText Padding = Name("padding");
        internal static readonly JsonEncodedText Stamped = Name("stamped");
        internal static readonly JsonEncodedText FirstPageId = Name("firstPageId");
        internal static readonly JsonEncodedText LastPageId = Name("lastPageId");
        internal static readonly JsonEncodedText FieldMap = Name("fieldMap");
        internal static readonly JsonEncodedText Template = Name("template");
        internal static readonly JsonEncodedText MultiValue = Name("multiValue");
        internal static readonly JsonEncodedText Counts = Name("counts");
        internal static readonly JsonEncodedText Families = Name("families");
        internal static readonly JsonEncodedText Documents = Name("documents");
        internal static readonly JsonEncodedText Attachments = Name("attachments");
        internal static readonly JsonEncodedText PagesProduced = Name("pagesProduced");
        internal static readonly JsonEncodedText PagesExcluded = Name("pagesExcluded");
        internal static readonly JsonEncodedText PdfFiles = Name("pdfFiles");
        internal static readonly JsonEncodedText TextFiles = Name("textFiles");
        internal static readonly JsonEncodedText Id = Name("id");
        internal static readonly JsonEncodedText FileName = Name("fileName");
        internal static readonly JsonEncodedText PageCount = Name("pageCount");
        internal static readonly JsonEncodedText Custodian = Name("custodian");
        internal static readonly JsonEncodedText Size = Name("size");
        internal static readonly JsonEncodedText ModifiedUtc = Name("modifiedUtc");
        internal static readonly JsonEncodedText Hashes = Name("hashes");
        internal static readonly JsonEncodedText Sha256 = Name("sha256");
        internal static readonly JsonEncodedText HashError = Name("hashError");
        internal static readonly JsonEncodedText Reason = Name("reason");
        internal static readonly JsonEncodedText Message = Name("message");
        internal static readonly JsonEncodedText FamilyNumber = Name("familyNumber");
        internal static readonly JsonEncodedText FamilyId = Name("familyId");
        internal static readonly JsonEncodedText DocumentCount = Name("documentCount");
        internal static readonly JsonEncodedText DocumentNumber = Name("documentNumber");
        internal static readonly JsonEncodedText Type = Name("type");
        internal static readonly JsonEncodedText DocId = Name("docId");
        internal static readonly JsonEncodedText BegDoc = Name("begDoc");
        internal static readonly JsonEncodedText EndDoc = Name("endDoc");
        internal static readonly JsonEncodedText BegAttach = Name("begAttach");
        internal static readonly JsonEncodedText EndAttach = Name("endAttach");
        internal static readonly JsonEncodedText ParentId = Name("parentId");
        internal static readonly JsonEncodedText AttachIds = Name("attachIds");
        internal static readonly JsonEncodedText Title = Name("title");
        internal static readonly JsonEncodedText Custodians = Name("custodians");
        internal static readonly JsonEncodedText Flagged = Name("flagged");
        internal static readonly JsonEncodedText TextFile = Name("textFile");
        internal static readonly JsonEncodedText Pages = Name("pages");
        internal static readonly JsonEncodedText SourceId = Name("sourceId");
        internal static readonly JsonEncodedText SourcePageNumber = Name("sourcePageNumber");
        internal static readonly JsonEncodedText RotationApplied = Name("rotationApplied");
        internal static readonly JsonEncodedText OtherSchemas = Name("otherSchemas");
        internal static readonly JsonEncodedText Fields = Name("fields");
        internal static readonly JsonEncodedText ExcludedPages = Name("excludedPages");
        internal static readonly JsonEncodedText PrecedingPageId = Name("precedingPageId");
        internal static readonly JsonEncodedText LoadFiles = Name("loadFiles");
        internal static readonly JsonEncodedText Kind = Name("kind");
        internal static readonly JsonEncodedText Encoding = Name("encoding");
        internal static readonly JsonEncodedText LeftoverFiles = Name("leftoverFiles");
        internal static readonly JsonEncodedText Warnings = Name("warnings");
        internal static readonly JsonEncodedText FieldFormat = Name("fieldFormat");
        internal static readonly JsonEncodedText MultiValueDelimiter = Name("multiValueDelimiter");
        internal static readonly JsonEncodedText DateFormat = Name("dateFormat");
        internal static readonly JsonEncodedText OtherIds = Name("otherIds");
        internal static readonly JsonEncodedText ByteOrderMark = Name("byteOrderMark");
        internal static readonly JsonEncodedText HeaderRow = Name("headerRow");
        internal static readonly JsonEncodedText Delimiters = Name("delimiters");
        internal static readonly JsonEncodedText Field = Name("field");
        internal static readonly JsonEncodedText Quote = Name("quote");
        internal static readonly JsonEncodedText Newline = Name("newline");
    }

    /// <summary>Encodes a property name once, with the manifest's encoder.</summary>
    private static JsonEncodedText Name(string name) => JsonEncodedText.Encode(name, Encoder);

    /// <summary>
    /// Replaces every surrogate that stands unpaired with U+FFFD, so the text can be
    /// written as well-formed UTF-8.
    /// </summary>
    internal static string ReplaceLoneSurrogates(string text)
    {
        // The scan is the whole of the common case: a well formed string is returned
        // unchanged, and nothing is allocated for one.
        int index = 0;
        while (index < text.Length)
        {
            char character = text[index];
            // A surrogate is acceptable only as a high surrogate immediately followed by a low
            // one; the pair is then stepped over as a unit.
            if (char.IsSurrogate(character))
            {
                // The scan stops at the first bad unit: a low surrogate met on its own, or a high
                // surrogate at the end of the text or followed by something other than a low
                // surrogate.
                if (!char.IsHighSurrogate(character) ||
                    index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1]))
                    break;
                index++;
            }
            index++;
        }
        // Reaching the end means every surrogate was paired. For "a", U+D800, "b", the scan stops
        // at index 1 instead, and the copy below turns that unit into U+FFFD.
        if (index >= text.Length) return text;
        var code_units = text.ToCharArray();
        // The second pass repeats the pairing rule over the whole copy, so every lone surrogate is
        // replaced, not only the first one found.
        for (int unit = 0; unit < code_units.Length; unit++)
        {
            if (!char.IsSurrogate(code_units[unit])) continue;
            if (char.IsHighSurrogate(code_units[unit]) && unit + 1 < code_units.Length &&
                char.IsLowSurrogate(code_units[unit + 1]))
            {
                // Skipping the low half of a valid pair keeps it from being tested again as a lone
                // surrogate.
                unit++;
                continue;
            }
            code_units[unit] = '�';
        }
        return new string(code_units);
    }

    /// <summary>
    /// The name of a schema as the manifest writes it: trimmed, with unpaired surrogates
    /// replaced.
    /// </summary>
    internal static string SchemaName(string name) => ReplaceLoneSurrogates(name.Trim());

    /// <summary>
    /// Any mode other than PerPage is written as perDocument.
    /// </summary>
    internal static string PdfModeName(PdfOutputMode mode) =>
        mode == PdfOutputMode.PerPage ? "perPage" : "perDocument";

    /// <summary>
    /// Any check other than AtRiskPages is written as everyPage.
    /// </summary>
    internal static string StampCheckName(StampCheck check) =>
        check == StampCheck.AtRiskPages ? "atRiskPages" : "everyPage";

    /// <summary>
    /// Levels without an explicit name fall back to the camel-cased enum name, so a value named
    /// FooBar would be written as fooBar.
    /// </summary>
    internal static string LevelName(NumberingLevel level) => level switch
    {
        NumberingLevel.Page => "page",
        NumberingLevel.Document => "document",
        NumberingLevel.Family => "family",
        NumberingLevel.SourceName => "sourceName",
        _ => JsonNamingPolicy.CamelCase.ConvertName(level.ToString())
    };

    /// <summary>
    /// Any failure other than Missing or Unreadable is reported as changed.
    /// </summary>
    internal static string ReasonName(SourceHashFailure failure) => failure switch
    {
        SourceHashFailure.Missing => "missing",
        SourceHashFailure.Unreadable => "unreadable",
        _ => "changed"
    };

    /// <summary>
    /// Millisecond precision with a literal Z, giving 24 characters; WriteTimestamp converts the
    /// value to UTC before formatting, so the Z is correct.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>
    /// One document stream.
    /// </summary>
    /// <remarks>
    /// Field names, field kinds and schema names and keys are computed once per run rather
    /// than once per document.
    /// </remarks>
    private sealed class Run
    {
        /// <summary>
        /// The writer owns all buffering for the run; every section method writes through this one
        /// instance in order.
        /// </summary>
        private readonly Utf8JsonWriter _w;
        private readonly ManifestInput _in;
        private readonly ProjectSnapshot _snapshot;
        private readonly Action<int>? _documentDone;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Encoded field names, with lone surrogates replaced, at the same positions as
        /// input.Fields and the profile's field list.
        /// </summary>
        private readonly JsonEncodedText[] _fieldNames;
        /// <summary>
        /// For each field, whether its template is a single multi-value token, and if so which
        /// token and index; for single-valued fields the token and index are placeholders that are
        /// read only when multi is true.
        /// </summary>
        private readonly (bool multi, LoadFileToken token, int index)[] _fieldKinds;
        /// <summary>
        /// Schema names and their encoded keys are at the same positions as the snapshot's
        /// numberings.
        /// </summary>
        private readonly string[] _schemaNames;
        private readonly JsonEncodedText[] _schemaKeys;
        /// <summary>
        /// Every numbering except the primary, each with its key. Documents and pages use these to
        /// write ids under the other schemas.
        /// </summary>
        private readonly (NumberingResult numbering, JsonEncodedText key)[] _others;

        internal Run(Stream stream, ManifestInput input, Action<int>? documentDone,
            CancellationToken cancellationToken)
        {
            _in = input;
            _snapshot = input.Snapshot;
            _documentDone = documentDone;
            _cancellationToken = cancellationToken;
            // A fixed "\n" keeps indented output byte-identical across platforms.
            _w = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Encoder = Encoder,
                Indented = input.Indented,
                NewLine = "\n"
            });
            _fieldNames = input.FieldNames.Select(n => Name(ReplaceLoneSurrogates(n))).ToArray();
            // Classifying each field once here lets WriteDocument choose between an array and a
            // single evaluated string without inspecting templates again for each document.
            _fieldKinds = input.Fields.Select(f =>
                f.TryGetSingleMultiValueToken(out LoadFileToken token, out int index)
                    ? (true, token, index) : (false, LoadFileToken.BegDoc, -1)).ToArray();
            var numberings = _snapshot.Numberings;
            _schemaNames = numberings.Select(n => SchemaName(n.Schema.Name)).ToArray();
            _schemaKeys = _schemaNames.Select(Name).ToArray();
            // With only one numbering there can be no non-primary schema, so the list stays empty
            // and otherIds and otherSchemas are omitted from every page and document.
            _others = numberings.Count > 1
                ? numberings.Select((n, i) => (n, _schemaKeys[i])).Where(o => o.n != _snapshot.Primary).ToArray()
                : [];
        }

        /// <summary>
        /// The largest of the output's pending bytes observed at a flush point or at the end
        /// of the document.
        /// </summary>
        internal long MaxBytesPending { get; private set; }

        /// <summary>The number of bytes the writer has committed to the stream.</summary>
        internal long BytesWritten => _w.BytesCommitted;

        /// <summary>
        /// The calls below fix the property order of the manifest; each section method writes a
        /// complete property and leaves the writer inside the root object.
        /// </summary>
        internal void WriteAll()
        {
            var w = _w;
            w.WriteStartObject();
            w.WriteString(N.Format, "selsarel.production");
            w.WriteNumber(N.FormatVersion, ProductionManifest.FormatVersion);
            WriteGenerator();
            WriteExport();
            WriteNumbering();
            WriteFieldMap();
            WriteFieldFormat();
            WriteCounts();
            WriteSources();
            WriteFamilies();
            WriteExcludedPages();
            WriteLoadFiles();
            w.WriteStartArray(N.LeftoverFiles);
            foreach (string path in _in.LeftoverFiles) w.WriteStringValue(path);
            w.WriteEndArray();
            w.WriteStartArray(N.Warnings);
            foreach (string warning in _in.Warnings) w.WriteStringValue(warning);
            w.WriteEndArray();
            w.WriteEndObject();
            // The final pending size is recorded before the last flush, so the tail of the
            // document counts toward the peak.
            NotePending();
            // Only after this flush does BytesWritten cover the whole manifest, which is why Write
            // reads it after WriteAll returns.
            w.Flush();
        }

        /// <summary>
        /// Hands over the pending bytes once they reach the threshold, and records their
        /// count as it stands just before the flush.
        /// </summary>
        private void FlushIfFull()
        {
            // Below the threshold nothing is recorded or flushed, so between flush points the peak
            // is sampled only when output reaches 64 KiB, plus once by NotePending at the end.
            long pending = _w.BytesPending;
            if (pending < FlushThreshold) return;
            if (pending > MaxBytesPending) MaxBytesPending = pending;
            _w.Flush();
        }

        private void NotePending()
        {
            if (_w.BytesPending > MaxBytesPending) MaxBytesPending = _w.BytesPending;
        }

        private void WriteGenerator()
        {
            var w = _w;
            w.WriteStartObject(N.Generator);
            w.WriteString(N.Name_, "SelsaRel");
            w.WriteString(N.Version, _in.Version.Version);
            // An empty or missing commit is written as JSON null, not as an empty string.
            WriteStringOrNull(N.Build, string.IsNullOrEmpty(_in.Version.Commit) ? null : _in.Version.Commit);
            w.WriteEndObject();
        }

        /// <summary>
        /// The project's own values and the described output choices, as they were at the
        /// minute the production began.
        /// </summary>
        /// <remarks>
        /// Reading the project again after the run would either pick up an edit made
        /// meanwhile or fail to read a project that had been moved or deleted while a long
        /// production ran; the captured <see cref="UnitizationProject"/> takes neither risk
        /// and is what every output file was actually written against.
        /// </remarks>
        private void WriteExport()
        {
            var w = _w;
            var project = _snapshot.Project;
            ExportSettings e = project.Export;
            w.WriteStartObject(N.Export);
            // Both times pass through WriteTimestamp, so local times are converted to UTC and
            // other kinds are taken as UTC.
            WriteTimestamp(N.StartedUtc, _in.StartedUtc);
            WriteTimestamp(N.FinishedUtc, _in.FinishedUtc);
            w.WriteStartObject(N.Project);
            w.WriteString(N.Name_, project.Name);
            // A project without a saved path gets a null path.
            WriteStringOrNull(N.Path, _snapshot.ProjectPath);
            w.WriteEndObject();
            w.WriteString(N.VolumeName, e.VolumeName);
            w.WriteString(N.OutputFolder, e.OutputFolder);
            w.WriteString(N.VolumeFolder, _in.VolumeFolder);
            w.WriteStartObject(N.Folders);
            w.WriteString(N.Images, e.ImagesFolderName);
            // The text folder is null when text was not exported, even if the settings name one.
            WriteStringOrNull(N.Text, _in.TextExported ? e.TextFolderName : null);
            w.WriteString(N.Data, e.DataFolderName);
            w.WriteEndObject();
            w.WriteString(N.PdfMode, PdfModeName(e.PdfMode));
            // A negative per-folder limit is written as 0.
            w.WriteNumber(N.FilesPerFolder, Math.Max(0, e.MaxFilesPerFolder));
            w.WriteString(N.LoadFileProfile, e.LoadFile.Name);
            w.WriteStartObject(N.Hashing);
            w.WriteStartArray(N.ProducedFiles);
            // Each hashing list holds "sha256" when that kind of hashing ran and is empty
            // otherwise; the pre-encoded property name doubles as the string value.
            if (_in.HashProducedFiles) w.WriteStringValue(N.Sha256);
            w.WriteEndArray();
            w.WriteStartArray(N.Sources);
            if (_in.HashSources) w.WriteStringValue(N.Sha256);
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteString(N.StampCheck, StampCheckName(e.StampCheck));
            w.WriteEndObject();
        }

        private void WriteNumbering()
        {
            var w = _w;
            var index = _snapshot.Index;
            w.WriteStartObject(N.Numbering);

            IReadOnlyList<NumberingResult> numberings = _snapshot.Numberings;
            // The last matching position wins. If the primary is not in the list, the name is
            // computed directly instead of being taken from the cached array.
            int primary_position = -1;
            for (int i = 0; i < numberings.Count; i++)
                if (numberings[i] == _snapshot.Primary) primary_position = i;
            w.WriteString(N.PrimarySchema, primary_position >= 0
                ? _schemaNames[primary_position]
                : SchemaName(_snapshot.Primary.Schema.Name));
            w.WriteStartArray(N.Schemas);
            for (int i = 0; i < numberings.Count; i++)
            {
                NumberingResult numbering = numberings[i];
                NumberingSchema schema = numbering.Schema;
                // Source-name schemas have no start number or padding, so both are written as null
                // for them.
                bool is_source_name = schema.Level == NumberingLevel.SourceName;
                w.WriteStartObject();
                w.WriteString(N.Name_, _schemaNames[i]);
                w.WriteBoolean(N.Primary, numbering == _snapshot.Primary);
                w.WriteString(N.Level, LevelName(schema.Level));
                w.WriteString(N.Prefix, schema.Prefix);
                w.WriteString(N.Suffix, schema.Suffix);
                if (is_source_name) w.WriteNull(N.StartNumber); else w.WriteNumber(N.StartNumber, schema.StartNumber);
                if (is_source_name) w.WriteNull(N.Padding); else w.WriteNumber(N.Padding, schema.Padding);
                w.WriteBoolean(N.Stamped, schema.Stamp.Enabled);

                // First and last ids use production ordinals 0 and IncludedPageCount − 1: with 10
                // produced pages, ordinals 0 and 9. With no produced pages both ids are null.
                bool any_page = index.IncludedPageCount > 0;
                WriteStringOrNull(N.FirstPageId, any_page ? numbering.GetPageId(index.PageAtProductionOrdinal(0)) : null);
                WriteStringOrNull(N.LastPageId, any_page
                    ? numbering.GetPageId(index.PageAtProductionOrdinal(index.IncludedPageCount - 1))
                    : null);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }

        private void WriteFieldMap()
        {
            var w = _w;
            // The profile's field list is indexed by the same i as _fieldNames and _fieldKinds, so
            // the three must have the same order and length.
            var fields = _snapshot.Project.Export.LoadFile.Fields;
            w.WriteStartArray(N.FieldMap);
            for (int i = 0; i < _fieldNames.Length; i++)
            {
                w.WriteStartObject();
                w.WriteString(N.Name_, _fieldNames[i]);
                w.WriteString(N.Template, fields[i].Template);
                w.WriteBoolean(N.MultiValue, _fieldKinds[i].multi);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        private void WriteFieldFormat()
        {
            var w = _w;
            w.WriteStartObject(N.FieldFormat);
            // The delimiter and date format come from the shared record context that WriteDocument
            // later uses to evaluate field values.
            w.WriteString(N.MultiValueDelimiter, _in.Context.MultiValueDelimiter);
            w.WriteString(N.DateFormat, _in.Context.DateFormat);
            w.WriteEndObject();
        }

        private void WriteCounts()
        {
            var w = _w;
            var index = _snapshot.Index;
            w.WriteStartObject(N.Counts);
            w.WriteNumber(N.Families, index.Families.Count);
            w.WriteNumber(N.Documents, index.Documents.Count);
            w.WriteNumber(N.Attachments, index.AttachmentCount);
            w.WriteNumber(N.PagesProduced, index.IncludedPageCount);
            // Excluded pages are all project pages minus the produced ones: 120 pages with 115
            // produced gives 5.
            w.WriteNumber(N.PagesExcluded, index.PageCount - index.IncludedPageCount);
            w.WriteNumber(N.PdfFiles, _in.Layout.ImageFileCount);
            // Exported text means one text file per document, so the count equals the number of
            // documents.
            w.WriteNumber(N.TextFiles, _in.TextExported ? index.Documents.Count : 0);
            w.WriteNumber(N.Sources, _in.Sources.Count);
            w.WriteEndObject();
        }

        private void WriteSources()
        {
            var w = _w;
            w.WriteStartArray(N.Sources);
            for (int i = 0; i < _in.Sources.Count; i++)
            {
                SourceFile source = _in.Sources[i];
                // SourceResults must run parallel to Sources: the result at position i describes
                // the source at position i.
                SourceHashResult result = _in.SourceResults[i];
                w.WriteStartObject();
                w.WriteNumber(N.Id, source.Id);
                w.WriteString(N.FileName, source.FileName);
                w.WriteString(N.Path, source.Path);
                // A negative page count is written as 0.
                w.WriteNumber(N.PageCount, Math.Max(0, source.PageCount));
                string? custodian = source.Custodian?.Trim();
                // A custodian that is missing or blank after trimming is written as null.
                WriteStringOrNull(N.Custodian, string.IsNullOrEmpty(custodian) ? null : custodian);
                if (result.Size is { } size) w.WriteNumber(N.Size, size); else w.WriteNull(N.Size);
                if (result.ModifiedUtc is { } modified) WriteTimestamp(N.ModifiedUtc, modified);
                else w.WriteNull(N.ModifiedUtc);
                // Hashes and hashError are written only when source hashing ran. A result that
                // carries both a digest and a failure produces both properties.
                if (_in.HashSources && result.Sha256 is { } hash) WriteHashes(hash);
                if (_in.HashSources && result.Failure is { } failure)
                {
                    w.WriteStartObject(N.HashError);
                    w.WriteString(N.Reason, ReasonName(failure));
                    // A failure without a message gets an empty string, so message is always a
                    // string.
                    w.WriteString(N.Message, result.Message ?? string.Empty);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
                // Source entries can outnumber the threshold too, so the buffer is checked after
                // each one.
                FlushIfFull();
            }
            w.WriteEndArray();
        }

        private void WriteFamilies()
        {
            var w = _w;
            var index = _snapshot.Index;
            NumberingResult primary = _snapshot.Primary;
            w.WriteStartArray(N.Families);
            foreach (FamilyUnit family in index.Families)
            {
                w.WriteStartObject();
                // Family indices start at 0 and familyNumber at 1, so index 0 is written as family
                // 1.
                w.WriteNumber(N.FamilyNumber, family.Index + 1);
                // The family's id and page range come from the primary schema: the DocId and
                // BegDoc of its first document and the EndDoc of its last.
                w.WriteString(N.FamilyId, primary.GetDocId(family.FirstDocument));
                w.WriteString(N.FirstPageId, primary.GetBegDoc(family.FirstDocument));
                w.WriteString(N.LastPageId, primary.GetEndDoc(family.LastDocument));
                w.WriteNumber(N.PageCount, family.PageCount);
                w.WriteNumber(N.DocumentCount, family.DocumentCount);
                w.WriteStartArray(N.Documents);
                for (int document = family.FirstDocument; document <= family.LastDocument; document++)
                {
                    // Checking before each document means a cancelled write stops at a document
                    // boundary and throws OperationCanceledException out of Write.
                    _cancellationToken.ThrowIfCancellationRequested();
                    WriteDocument(document, family.DocumentCount);
                    FlushIfFull();
                    // The callback receives the one-based number of the document just written,
                    // after its bytes may have been flushed.
                    _documentDone?.Invoke(document + 1);
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        private void WriteDocument(int d, int familyDocuments)
        {
            var w = _w;
            DocumentUnit document = _snapshot.Index.Documents[d];
            NumberingResult primary = _snapshot.Primary;
            List<PageRecord> pages = _snapshot.Project.Pages;
            ExportLayout layout = _in.Layout;

            LoadFileRecordContext context = _in.Context;
            // The shared context is positioned on this document before any custodian or field
            // value is read; every GetValues and Evaluate call below depends on that position.
            context.MoveTo(d);

            w.WriteStartObject();
            w.WriteNumber(N.DocumentNumber, d + 1);
            // A family of one document is standalone whatever its attachment flag; in larger
            // families the flag separates attachments from the parent.
            w.WriteString(N.Type, familyDocuments == 1 ? "standalone"
                : document.IsAttachment ? "attachment" : "parent");
            WriteIds(primary, d);

            // The title is taken from the document's first page, trimmed, with a blank title
            // written as null.
            string? title = pages[document.FirstPage].Title?.Trim();
            WriteStringOrNull(N.Title, string.IsNullOrEmpty(title) ? null : title);
            w.WriteStartArray(N.Custodians);
            // Custodians come from the load-file context for the Custodian token with index −1, so
            // they match what the load file records for the document.
            foreach (string custodian in context.GetValues(LoadFileToken.Custodian, TemplateSegment.PrimarySchema))
                w.WriteStringValue(custodian);
            w.WriteEndArray();

            bool flagged = false;
            // The document is flagged if any of its pages is, and the loop stops at the first
            // flagged page.
            foreach (int page in document.PageIndices)
                if (pages[page].Flagged) { flagged = true; break; }
            w.WriteBoolean(N.Flagged, flagged);
            w.WriteNumber(N.PageCount, document.PageCount);

            w.WriteStartArray(N.PdfFiles);
            ProducedFileDigests pdfDigests = _in.PdfDigests;
            // In per-page mode each page has its own PDF, indexed in the digest table by
            // production ordinal. A document starting at ordinal 40 with 3 pages uses entries 40,
            // 41 and 42.
            if (layout.PerPage)
            {
                for (int p = 0; p < document.PageCount; p++)
                {
                    int ordinal = document.FirstProductionOrdinal + p;
                    WriteFile(ExportLayout.ToManifestPath(layout.GetPageImagePath(document.PageAt(p))), 1,
                        pdfDigests.LengthAt(ordinal), pdfDigests.Sha256At(ordinal));
                    FlushIfFull();
                }
            }
            else
            {
                // In per-document mode there is one PDF, holding every page, and its digest entry
                // is indexed by the document number d.
                WriteFile(ExportLayout.ToManifestPath(layout.GetDocumentImagePath(d)), document.PageCount,
                    pdfDigests.LengthAt(d), pdfDigests.Sha256At(d));
            }
            w.WriteEndArray();

            ProducedFileDigests? text = _in.TextDigests;
            // A null text digest table means no text was exported, and textFile is written as
            // null.
            if (text is not null)
            {
                // The property name is written here and WriteFile supplies the object as its
                // value; a null page count leaves pageCount out of the text file entry.
                w.WritePropertyName(N.TextFile);
                WriteFile(ExportLayout.ToManifestPath(layout.GetTextPath(d)), null,
                    text.LengthAt(d), text.Sha256At(d));
            }
            else
            {
                w.WriteNull(N.TextFile);
            }

            w.WriteStartArray(N.Pages);
            for (int p = 0; p < document.PageCount; p++)
            {
                int page = document.PageAt(p);
                PageRecord record = pages[page];
                w.WriteStartObject();
                w.WriteString(N.Id, primary.GetPageId(page));
                w.WriteNumber(N.SourceId, record.SourceId);
                w.WriteNumber(N.SourcePageNumber, record.SourcePageIndex + 1);
                // Rotation is the normalised quarter-turn count times 90; a count of 3 gives 270.
                w.WriteNumber(N.RotationApplied, PageState.NormalizeQuarterTurns(record.QuarterTurns) * 90);
                // otherIds lists this page's id under every non-primary schema, keyed by the
                // schema's name.
                if (_others.Length > 0)
                {
                    w.WriteStartObject(N.OtherIds);
                    foreach ((NumberingResult numbering, JsonEncodedText key) in _others)
                        w.WriteString(key, numbering.GetPageId(page));
                    w.WriteEndObject();
                }
                w.WriteEndObject();
                FlushIfFull();

                // A document with very many pages also checks for cancellation every 8192
                // pages, not only at document boundaries.
                if ((p & 8191) == 8191) _cancellationToken.ThrowIfCancellationRequested();
            }
            w.WriteEndArray();

            if (_others.Length > 0)
            {
                // Each non-primary schema gets its own object of document ids, written by the same
                // WriteIds used for the primary.
                w.WriteStartObject(N.OtherSchemas);
                foreach ((NumberingResult numbering, JsonEncodedText key) in _others)
                {
                    w.WriteStartObject(key);
                    WriteIds(numbering, d);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }

            w.WriteStartObject(N.Fields);
            for (int i = 0; i < _fieldNames.Length; i++)
            {
                (bool multi, LoadFileToken token, int index) = _fieldKinds[i];
                // A multi-value field becomes an array of the context's values for its token and
                // index; any other field becomes one string from evaluating its template against
                // the context.
                if (multi)
                {
                    w.WriteStartArray(_fieldNames[i]);
                    foreach (string value in context.GetValues(token, index)) w.WriteStringValue(value);
                    w.WriteEndArray();
                }
                else
                {
                    w.WriteString(_fieldNames[i], _in.Fields[i].Evaluate(context));
                }
            }
            w.WriteEndObject();

            w.WriteEndObject();
        }

        /// <summary>
        /// Writes the id block for one document under one numbering, so the primary and the other
        /// schemas share the same property layout.
        /// </summary>
        private void WriteIds(NumberingResult numbering, int d)
        {
            var w = _w;
            w.WriteString(N.DocId, numbering.GetDocId(d));
            w.WriteString(N.BegDoc, numbering.GetBegDoc(d));
            w.WriteString(N.EndDoc, numbering.GetEndDoc(d));
            // The numbering returns empty strings where a document has no attachment range or
            // parent; these are written as null.
            WriteStringOrNull(N.BegAttach, NullIfEmpty(numbering.GetBegAttach(d)));
            WriteStringOrNull(N.EndAttach, NullIfEmpty(numbering.GetEndAttach(d)));
            WriteStringOrNull(N.ParentId, NullIfEmpty(numbering.GetParentDocId(d)));
            w.WriteStartArray(N.AttachIds);
            foreach (string attachment in numbering.GetAttachmentDocIds(d)) w.WriteStringValue(attachment);
            w.WriteEndArray();
        }

        /// <summary>
        /// Describes one produced file. A null pageCount omits that property; the page count is
        /// given for PDFs, not for text files.
        /// </summary>
        private void WriteFile(string path, int? pageCount, long length, ReadOnlySpan<byte> sha256)
        {
            // A missing size or digest means the digest table does not match the produced
            // files; fail rather than write a manifest that describes them wrongly.
            if (length < 0)
                throw new InvalidOperationException($"No size was recorded for {path}.");
            // When hashing produced files, an empty digest span counts as missing.
            if (_in.HashProducedFiles && sha256.IsEmpty)
                throw new InvalidOperationException($"No SHA-256 was recorded for {path}.");
            var w = _w;
            w.WriteStartObject();
            w.WriteString(N.Path, path);
            if (pageCount is { } count) w.WriteNumber(N.PageCount, count);
            w.WriteNumber(N.Size, length);
            if (_in.HashProducedFiles) WriteHashes(sha256);
            w.WriteEndObject();
        }

        /// <summary>
        /// Every page that is absent from the production, in project order, each with the
        /// primary schema's id of the last produced page before it, or null when no produced
        /// page precedes it.
        /// </summary>
        private void WriteExcludedPages()
        {
            // Walks every project page in order and writes an entry for each page that has no
            // production ordinal.
            var w = _w;
            var index = _snapshot.Index;
            List<PageRecord> pages = _snapshot.Project.Pages;
            w.WriteStartArray(N.ExcludedPages);
            // last_included is the nearest produced page before the current one; id_of records
            // which page last_id was computed for, so each id is computed once.
            int last_included = -1;
            string? last_id = null;
            int id_of = -1;
            for (int page = 0; page < pages.Count; page++)
            {
                // A negative production ordinal marks an excluded page; a produced page only moves
                // the anchor forward.
                if (index.ProductionOrdinal(page) >= 0) { last_included = page; continue; }
                // If pages 0–4 are produced and pages 5 and 6 excluded, page 4's id is computed
                // once and used for both; excluded pages before any produced page get null.
                if (last_included >= 0 && id_of != last_included)
                {
                    last_id = _snapshot.Primary.GetPageId(last_included);
                    id_of = last_included;
                }
                PageRecord record = pages[page];
                w.WriteStartObject();
                w.WriteNumber(N.SourceId, record.SourceId);
                w.WriteNumber(N.SourcePageNumber, record.SourcePageIndex + 1);
                WriteStringOrNull(N.PrecedingPageId, last_included >= 0 ? last_id : null);
                w.WriteEndObject();
                FlushIfFull();
            }
            w.WriteEndArray();
        }

        private void WriteLoadFiles()
        {
            var w = _w;
            w.WriteStartArray(N.LoadFiles);
            foreach (ManifestLoadFile file in _in.LoadFiles)
            {
                // Load files follow the same rule as other produced files: a negative length, or a
                // missing digest while hashing, throws before any of the entry is written.
                if (file.Length < 0)
                    throw new InvalidOperationException($"No size was recorded for {file.Path}.");
                if (_in.HashProducedFiles && file.Sha256 is null)
                    throw new InvalidOperationException($"No SHA-256 was recorded for {file.Path}.");
                w.WriteStartObject();
                w.WriteString(N.Kind, file.Kind);
                w.WriteString(N.Path, file.Path);
                w.WriteString(N.Encoding, file.Encoding);
                w.WriteBoolean(N.ByteOrderMark, file.ByteOrderMark);
                // headerRow and delimiters are present only for delimited load files; other kinds
                // write none of these properties.
                if (file.Delimited is { } layout)
                {
                    w.WriteBoolean(N.HeaderRow, layout.HeaderRow);
                    w.WriteStartObject(N.Delimiters);
                    w.WriteString(N.Field, layout.Field);
                    w.WriteString(N.Quote, layout.Quote);
                    WriteStringOrNull(N.Newline, layout.Newline);
                    w.WriteEndObject();
                }
                w.WriteNumber(N.Size, file.Length);
                // The null check above makes the digest present whenever hashing is on.
                if (_in.HashProducedFiles) WriteHashes(file.Sha256!);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        /// <summary>
        /// Writes the <c>hashes</c> object, holding the SHA-256 digest as lower-case hex.
        /// </summary>
        private void WriteHashes(ReadOnlySpan<byte> sha256)
        {
            // 64 characters hold the hex form of a 32-byte SHA-256 digest.
            Span<char> text = stackalloc char[64];
            Convert.TryToHexStringLower(sha256, text, out int count);
            _w.WriteStartObject(N.Hashes);
            _w.WriteString(N.Sha256, text[..count]);
            _w.WriteEndObject();
        }

        private void WriteTimestamp(JsonEncodedText name, DateTime time)
        {
            // A local time is converted to UTC; any other kind is taken as UTC already.
            DateTime utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime()
                : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            // 32 characters are enough for the 24 that the timestamp format produces.
            Span<char> chars = stackalloc char[32];
            utc.TryFormat(chars, out int count, TimestampFormat.AsSpan(), CultureInfo.InvariantCulture);
            _w.WriteString(name, chars[..count]);
        }

        /// <summary>
        /// Keeps the property present in every case, as null when there is no value, so readers
        /// find the same keys in every entry.
        /// </summary>
        private void WriteStringOrNull(JsonEncodedText name, string? value)
        {
            if (value is null) _w.WriteNull(name);
            else _w.WriteString(name, value);
        }

        /// <summary>
        /// Maps an empty string to null; any other value passes through unchanged.
        /// </summary>
        private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;
    }
}
