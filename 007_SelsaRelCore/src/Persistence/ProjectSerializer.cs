/*
 * Reads and writes SelsaRel project files as JSON, with one shared options object that writes page
 * records compactly and derives the stored format version from the project mode. Saves go through
 * AtomicFile, and recovery copies start with a small header that ReadRecoveryHeader can read from
 * the start of the file without parsing the whole project. Load strips a UTF-8 byte order mark,
 * tells newer-format files apart from damaged ones, rejects versions outside 1 to 2, and then has
 * Normalize check sources and pages and fill in missing settings. Every load failure reaches
 * callers as ProjectFormatException.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Persistence;

public static class ProjectSerializer
{
    public const string FileExtension = ".unitize";
    public const string FileFilter = "SelsaRel project (*.unitize)|*.unitize";
    /// <summary>
    /// Names of the header properties. ReadRecoveryHeader only accepts a header whose first
    /// property is RecoveryOf, followed by any mix of the other two.
    /// </summary>
    public const string RecoveryOfProperty = "RecoveryOf";
    public const string RecoveryBasedOnProperty = "RecoveryBasedOn";
    public const string RecoveryWrittenProperty = "RecoveryWrittenUtc";
    /// <summary>
    /// Only this many leading bytes are read when looking for a header, so large recovery files are
    /// never read in full.
    /// </summary>
    private const int RecoveryHeaderBytes = 65536;
    /// <summary>
    /// Built once and frozen, so every save and load uses the same resolver modifiers and reader
    /// settings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = CreateOptions();

    public static void Save(UnitizationProject project, string path)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The path is made absolute before writing, so the write does not depend on the current
        // directory at the time of the call.
        AtomicFile.WriteUnique(Path.GetFullPath(path), stream => JsonSerializer.Serialize(stream, project, Options), true, true);
    }

    public static void Save(ProjectState state, string path)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        AtomicFile.WriteUnique(Path.GetFullPath(path), stream => Write(state, stream), true, true);
    }

    public static void SaveRecoveryCopy(ProjectState state, string path, RecoveryHeader? header)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // RecoveryOf is made absolute, so the header still names the original file when it is read
        // from a different working directory, for example "case.unitize" resolved against the
        // current directory.
        RecoveryHeader? full = header is null ? null : header with { RecoveryOf = Path.GetFullPath(header.RecoveryOf) };
        AtomicFile.WriteUnique(Path.GetFullPath(path), stream => Write(state, stream, full), true, true);
    }

    /// <summary>
    /// Hands the writer to ProjectState.WriteJson. It reuses the encoder and indentation from
    /// Options, so hand-written output matches serializer output. SkipValidation means the writer
    /// does not check that WriteJson emits well-formed JSON.
    /// </summary>
    internal static void Write(ProjectState state, Stream stream, RecoveryHeader? header = null)
    {
        using Utf8JsonWriter writer = new(stream, new JsonWriterOptions
        {
            Encoder = Options.Encoder,
            Indented = Options.WriteIndented,
            SkipValidation = true
        });
        state.WriteJson(writer, Options, header);
    }

    public static string? ReadRecoveryOf(string path) => ReadRecoveryHeader(path)?.RecoveryOf;

    /// <summary>
    /// Returns null when the file is missing, unreadable, or does not start with a recovery header.
    /// Once RecoveryOf is found, a fault in the later fields keeps the header as read so far
    /// instead of discarding it.
    /// </summary>
    public static RecoveryHeader? ReadRecoveryHeader(string path)
    {
        try
        {
            byte[] buffer;
            int read;
            bool complete;
            // Sharing Write and Delete lets the header be read while another process holds or
            // replaces the file. A one-byte buffer turns off FileStream buffering, which a single
            // read does not need.
            using (FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 1, FileOptions.SequentialScan))
            {
                long length = stream.Length;
                // The Min keeps the int cast in range. An empty file gives an empty buffer, the
                // first Read fails, and the method returns null.
                buffer = new byte[(int)Math.Min(length, RecoveryHeaderBytes)];
                read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                // When only a prefix was read, the reader is told more data follows, so JSON cut
                // off at the buffer end stops reading instead of being reported as malformed.
                complete = read >= length;
            }
            ReadOnlySpan<byte> json = buffer.AsSpan(0, read);
            if (json.StartsWith(stackalloc byte[] { 0xEF, 0xBB, 0xBF }))
            {
                json = json[3..];
            }
            Utf8JsonReader reader = new(json, isFinalBlock: complete, new JsonReaderState(new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            }));
            // The header must be the very first property of the top-level object. A plain project
            // file fails here and yields null.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject ||
                !reader.Read() || reader.TokenType != JsonTokenType.PropertyName ||
                !reader.ValueTextEquals(RecoveryOfProperty))
            {
                return null;
            }
            if (!reader.Read() || reader.TokenType != JsonTokenType.String)
            {
                return null;
            }
            string? target = reader.GetString();
            // An empty RecoveryOf string is treated as no header.
            if (target.Length == 0)
            {
                return null;
            }
            RecoveryHeader header = new(target);
            try
            {
                // The loop stops at the first property that is neither header field. In a file
                // written by Write with a header, that is where the project body begins.
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    if (reader.ValueTextEquals(RecoveryBasedOnProperty))
                    {
                        header = header with { BasedOn = ReadStamp(ref reader) };
                        continue;
                    }
                    if (!reader.ValueTextEquals(RecoveryWrittenProperty))
                    {
                        break;
                    }
                    // An unparsable or non-string time is stored as null rather than ending the
                    // header.
                    DateTime? written = reader.Read() && reader.TokenType == JsonTokenType.String
                        && reader.TryGetDateTime(out DateTime utc) ? AsUtc(utc) : null;
                    header = header with { WrittenUtc = written };
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { }
            return header;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a stamp only when both Length and LastWriteTimeUtc were read successfully. Otherwise
    /// it returns null, and other properties are skipped.
    /// </summary>
    private static ProjectFileStamp? ReadStamp(ref Utf8JsonReader reader)
    {
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return null;
        }
        long? length = null;
        DateTime? modified = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            if (reader.ValueTextEquals("Length"))
            {
                if (reader.Read() && reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out long value))
                {
                    length = value;
                }
            }
            else if (reader.ValueTextEquals("LastWriteTimeUtc"))
            {
                if (reader.Read() && reader.TokenType == JsonTokenType.String && reader.TryGetDateTime(out DateTime utc))
                {
                    modified = AsUtc(utc);
                }
            }
            else
            {
                // Moves from the property name onto its value, then past it, including any nested
                // object or array.
                reader.Read();
                reader.Skip();
            }
        }
        return length is long documentLength && modified is DateTime written
            ? new ProjectFileStamp(documentLength, written) : null;
    }

    /// <summary>
    /// Unspecified times are taken as already UTC and only relabelled, so 02:00 Unspecified becomes
    /// 02:00 UTC. Local times are converted.
    /// </summary>
    internal static DateTime AsUtc(DateTime time) => time.Kind switch
    {
        DateTimeKind.Utc => time,
        DateTimeKind.Local => time.ToUniversalTime(),
        _ => DateTime.SpecifyKind(time, DateTimeKind.Utc)
    };

    public static UnitizationProject Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures are wrapped so callers handle one exception type for every load
            // problem.
            throw new ProjectFormatException("The project file can't be read: " + ex.Message, ex);
        }
        ReadOnlySpan<byte> json = bytes;
        if (json.StartsWith(stackalloc byte[] { 0xEF, 0xBB, 0xBF }))
        {
            json = json[3..];
        }
        UnitizationProject? project;
        try
        {
            project = JsonSerializer.Deserialize<UnitizationProject>(json, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Deserialization can fail on content a newer format adds, such as an unknown enum
            // name. Scanning for FormatVersion lets such a file report "newer version" instead of
            // "damaged".
            int? newer = ReadFormatVersion(json);
            if (newer is > 2)
            {
                throw NewerVersion(newer.Value);
            }
            throw new ProjectFormatException("The file is damaged or isn't a SelsaRel project: " + ex.Message, ex);
        }
        if (project is null)
        {
            throw new ProjectFormatException("The file is empty or isn't a SelsaRel project.");
        }
        // Supported versions are 1 and 2. This is checked after a successful parse, so a newer
        // file that happens to deserialize is still refused.
        if (project.FormatVersion > 2)
        {
            throw NewerVersion(project.FormatVersion);
        }
        if (project.FormatVersion < 1)
        {
            throw new ProjectFormatException($"The file has an invalid format version ({project.FormatVersion}).");
        }
        // Normalize can still throw ProjectFormatException, so a project is returned only after it
        // passes.
        Normalize(project);
        return project;
    }

    /// <summary>
    /// Appends to the full name, so "case.unitize" gives "case.unitize.autosave".
    /// </summary>
    public static string GetAutosavePath(string projectPath) => projectPath + ".autosave";

    private static ProjectFormatException NewerVersion(int version) =>
        new($"This project was created by a newer version of SelsaRel (file format {version}; this version reads up to " +
            "2). Update SelsaRel to open it.");

    private static JsonSerializerOptions CreateOptions()
    {
        JsonSerializerOptions options = new()
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { CompactPageRecords, FormatVersionByMode }
            },
            Converters = { new JsonStringEnumConverter() },
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        options.MakeReadOnly();
        return options;
    }

    /// <summary>
    /// For PageRecord only, any property equal to its type's default (0, false, null) is left out,
    /// which keeps the usually long page list small. BreakType is written as a number instead of
    /// through the global string enum converter.
    /// </summary>
    private static void CompactPageRecords(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Type != typeof(PageRecord))
        {
            return;
        }
        foreach (JsonPropertyInfo property in typeInfo.Properties)
        {
            // Computed once per property when the contract is built, not on every write. For
            // reference types the default is null.
            object? defaultValue = property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
            property.ShouldSerialize = (_, value) => !object.Equals(value, defaultValue);
            if (property.PropertyType == typeof(BreakType))
            {
                property.CustomConverter = new JsonNumberEnumConverter<BreakType>();
            }
        }
    }

    /// <summary>
    /// On write, FormatVersion is taken from the mode through FormatVersionFor, whatever value the
    /// object holds. Only the getter is replaced, so reading still stores the file's value for Load
    /// to check.
    /// </summary>
    private static void FormatVersionByMode(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Type != typeof(UnitizationProject))
        {
            return;
        }
        foreach (JsonPropertyInfo property in typeInfo.Properties)
        {
            if (property.Name == nameof(UnitizationProject.FormatVersion))
            {
                property.Get = project => UnitizationProject.FormatVersionFor(((UnitizationProject)project).Mode);
            }
        }
    }

    /// <summary>
    /// Scans only top-level properties, skipping nested values, and returns null if FormatVersion
    /// is absent, is not an int, or comes after malformed JSON.
    /// </summary>
    private static int? ReadFormatVersion(ReadOnlySpan<byte> json)
    {
        try
        {
            Utf8JsonReader reader = new(json, new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            if (reader.Read() && reader.TokenType == JsonTokenType.StartObject)
            {
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    if (reader.ValueTextEquals(nameof(UnitizationProject.FormatVersion)))
                    {
                        return reader.Read() && reader.TryGetInt32(out int version)
                            ? version : null;
                    }
                    reader.Skip();
                }
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Fills missing collections and settings with defaults, then checks references. Any
    /// inconsistency throws ProjectFormatException rather than loading a broken project.
    /// </summary>
    private static void Normalize(UnitizationProject project)
    {
        project.Name ??= "Untitled";
        project.Sources ??= [];
        project.Pages ??= [];
        project.Schemas ??= [];
        project.Export ??= new ExportSettings();
        if (!Enum.IsDefined(project.Mode))
        {
            throw new ProjectFormatException($"The file names a kind of project this version doesn't know ({(int)project.Mode}).");
        }
        // Maps source id to page count, used below to check each page's SourceId and
        // SourcePageIndex.
        Dictionary<int, int> sourcePages = new(project.Sources.Count);
        foreach (SourceFile source in project.Sources)
        {
            if (source is null)
            {
                throw new ProjectFormatException("The project's source file list is damaged.");
            }
            source.Path ??= "";
            if (!sourcePages.TryAdd(source.Id, source.PageCount))
            {
                throw new ProjectFormatException($"Two source files share the id {source.Id}.");
            }
        }
        List<PageRecord> pages = project.Pages;
        for (int i = 0; i < pages.Count; i++)
        {
            PageRecord page = pages[i] ?? throw new ProjectFormatException($"Page {i + 1} is damaged.");
            if (!sourcePages.TryGetValue(page.SourceId, out int count))
            {
                throw new ProjectFormatException($"Page {i + 1} refers to source file id {page.SourceId}, which isn't in the project.");
            }
            // A page count of zero or less accepts any non-negative index. With a count of 10,
            // index 10 fails and is reported as page 11 of a source with 10 pages. Page numbers in
            // messages are 1-based.
            if (page.SourcePageIndex < 0 || (count > 0 && page.SourcePageIndex >= count))
            {
                throw new ProjectFormatException($"Page {i + 1} refers to page {page.SourcePageIndex + 1} of a source file that has {count} pages.");
            }
            if (!Enum.IsDefined(page.Break))
            {
                throw new ProjectFormatException($"Page {i + 1} has an unknown break type ({(int)page.Break}).");
            }
            page.QuarterTurns = PageState.NormalizeQuarterTurns(page.QuarterTurns);
            // A title that is only whitespace becomes null. Null titles are kept as they are.
            if (page.Title is not null && string.IsNullOrWhiteSpace(page.Title))
            {
                page.Title = null;
            }
        }
        // At least one schema is always left, so code that reads a project can rely on a non-empty
        // schema list.
        project.Schemas.RemoveAll(s => s is null);
        if (project.Schemas.Count == 0)
        {
            project.Schemas.Add(NumberingSchema.CreateDefault());
        }
        foreach (NumberingSchema schema in project.Schemas)
        {
            if (string.IsNullOrEmpty(schema.Id))
            {
                // A blank id gets a fresh 32-hex-digit GUID, so schemas can still be told apart.
                schema.Id = Guid.NewGuid().ToString("N");
            }
            ReplaceNullStrings(schema);
            schema.Stamp ??= new StampSettings();
            ReplaceNullStrings(schema.Stamp);
        }
        ExportSettings export = project.Export;
        ReplaceNullStrings(export);
        export.Endorsements ??= [];
        export.Endorsements.RemoveAll(e => e is null);
        export.Endorsements.ForEach(ReplaceNullStrings);
        export.Ocr ??= new OcrSettings();
        // A missing language list takes the value a new OcrSettings starts with.
        export.Ocr.Languages ??= new OcrSettings().Languages;
        export.Metadata ??= new MetadataSettings();
        if (!Enum.IsDefined(export.StampCheck))
        {
            // An unknown stamp-check value falls back to EveryPage instead of failing the load.
            export.StampCheck = StampCheck.EveryPage;
        }
        // A missing load-file profile is replaced by the preset from LoadFilePresets.
        export.LoadFile ??= LoadFilePresets.Relativity();
        LoadFileProfile fileProfile = export.LoadFile;
        if (string.IsNullOrWhiteSpace(fileProfile.DateFormat))
        {
            // A blank date format takes the LoadFileProfile default. An empty string would not be
            // a usable format.
            fileProfile.DateFormat = new LoadFileProfile().DateFormat;
        }
        ReplaceNullStrings(fileProfile);
        fileProfile.Dat ??= new DatOptions();
        fileProfile.Opt ??= new OptOptions();
        fileProfile.Csv ??= new CsvOptions();
        fileProfile.Json ??= new JsonManifestOptions();
        fileProfile.Fields ??= [];
        fileProfile.Fields.RemoveAll(f => f is null);
        ReplaceNullStrings(fileProfile.Dat);
        ReplaceNullStrings(fileProfile.Opt);
        ReplaceNullStrings(fileProfile.Csv);
        ReplaceNullStrings(fileProfile.Json);
        fileProfile.Fields.ForEach(ReplaceNullStrings);
        // SplitName settings are created only for SplitName projects. In other modes they are
        // normalized only if the file contains them.
        if (project.Mode == ProjectMode.SplitName)
        {
            export.SplitName ??= new SplitNameSettings();
        }
        if (export.SplitName is SplitNameSettings split)
        {
            SplitNameSettings fresh = new();
            if (string.IsNullOrWhiteSpace(split.CombinedFileName))
            {
                split.CombinedFileName = fresh.CombinedFileName;
            }
            if (string.IsNullOrWhiteSpace(split.PortfolioFileName))
            {
                split.PortfolioFileName = fresh.PortfolioFileName;
            }
            // Files whose NamesVersionRead is below 1 may hold the old default output names. Those
            // are cleared to empty, while custom names are kept.
            if (split.NamesVersionRead < 1)
            {
                if (SplitNameOutputNames.IsLegacyDefault(split.CombinedFileName, SplitNameOutput.Combined))
                {
                    split.CombinedFileName = "";
                }
                if (SplitNameOutputNames.IsLegacyDefault(split.PortfolioFileName, SplitNameOutput.Portfolio))
                {
                    split.PortfolioFileName = "";
                }
            }
            if (!Enum.IsDefined(split.Layout))
            {
                split.Layout = fresh.Layout;
            }
        }
    }

    /// <summary>
    /// Sets every writable public string property that is null to an empty string. It does not
    /// recurse, which is why each nested settings object above is passed in separately.
    /// </summary>
    private static void ReplaceNullStrings(object settings)
    {
        foreach (PropertyInfo property in settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.PropertyType == typeof(string) && property.CanWrite && property.GetValue(settings) is null)
            {
                property.SetValue(settings, "");
            }
        }
    }
}

/// <summary>
/// Its message is meant to be shown to the user. Inner, when set, carries the underlying I/O or
/// JSON error.
/// </summary>
public sealed class ProjectFormatException : Exception
{
    public ProjectFormatException(string message, Exception? inner = null) : base(message, inner) { }
}
