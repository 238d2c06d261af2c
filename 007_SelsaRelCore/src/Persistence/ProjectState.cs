/*
 * Captures a unitization project into an immutable snapshot, rebuilds an editable project from it,
 * and writes it as save-file JSON. Each page is packed into a PackedPage whose int carries the
 * break value, turn count and flags, while titles and notes go to a sparse PageText array. Capture
 * fills both arrays in page order, and ToProject and WriteJson walk the pages in that same order,
 * taking the next PageText whenever a page has its text bit set. Sources, schemas and export
 * settings are copied on capture and again on rebuild, so the snapshot and any project never share
 * them. ProjectFileStamp separately records a file's length and last-write time, or null when the
 * file can't be read.
 */
using System.Globalization;
using System.Text.Json;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Persistence;

/// <summary>An immutable mirror of a project's persisted content, captured from a session or a
/// <see cref="UnitizationProject"/> and written as save-file JSON without going back through the
/// mutable project.</summary>
/// <remarks>
/// Pages are packed, one per source page: the break value, the turn count and the per-page flags
/// (<c>Excluded</c>/<c>Flagged</c>/<c>Reviewed</c>) that the public <c>PageRecord</c> model stores
/// as properties share an <see cref="int"/>, and the editorial <c>Note</c>/<c>Title</c> — which
/// nearly every page leaves unset — live in a separate sparse array rather than occupying a slot
/// in each page. Pages are written by a hand-rolled JSON writer, page by page, flushing whenever
/// the pending bytes pass a bound.
/// </remarks>
public sealed class ProjectState
{
    // Break value in bits 0-7, quarter turns in bits 8-9, then Excluded, Flagged, HasText and
    // Reviewed — JSON only ever stores true flags, so each is a presence bit.
    private const int BreakMask = 0xFF;
    /// <summary>
    /// The turn count takes bits 8 and 9, so a normalized count must be 0 to 3 to stay clear of
    /// ExcludedBit at bit 10.
    /// </summary>
    private const int TurnsShift = 8;
    private const int TurnsMask = 0b11;
    private const int ExcludedBit = 1 << 10;
    private const int FlaggedBit = 1 << 11;
    private const int TextBit = 1 << 12;
    private const int ReviewedBit = 1 << 13;

    // The writer is flushed once more than this many bytes are pending.
    private const int FlushThreshold = 64 * 1024;

    /// <summary>
    /// One entry per project page, in the project's page order.
    /// </summary>
    private readonly PackedPage[] _pages;
    /// <summary>
    /// Holds only pages whose TextBit is set, in ascending page order, so the nth such page's text
    /// is _texts[n].
    /// </summary>
    private readonly PageText[] _texts;
    private readonly List<SourceFile> _sources;
    private readonly List<NumberingSchema> _schemas;

    /// <summary>
    /// Keeps the lists and arrays it is given without copying them; Capture always passes ones it
    /// has just built.
    /// </summary>
    private ProjectState(long revision, object? owner, ProjectMode mode, string name,
        string? primarySchemaId, List<SourceFile> sources, PackedPage[] pages, PageText[] texts,
        List<NumberingSchema> schemas, ExportSettings export)
    {
        Revision = revision;
        Owner = owner;
        Mode = mode;
        Name = name;
        PrimarySchemaId = primarySchemaId;
        _sources = sources;
        _pages = pages;
        _texts = texts;
        _schemas = schemas;
        Export = export;
    }

    /// <summary>The session revision this snapshot was captured at; <c>0</c> for one that wasn't
    /// captured from a session at all.</summary>
    public long Revision { get; }

    /// <summary>The session that captured this snapshot, or <c>null</c> if there wasn't one.</summary>
    public object? Owner { get; }

    /// <summary>The format version <see cref="UnitizationProject.FormatVersionFor"/> gives for
    /// this snapshot's <see cref="Mode"/>.</summary>
    public int FormatVersion => UnitizationProject.FormatVersionFor(Mode);

    public ProjectMode Mode { get; }

    public string Name { get; }
    public string? PrimarySchemaId { get; }
    public IReadOnlyList<SourceFile> Sources => _sources;
    public IReadOnlyList<NumberingSchema> Schemas => _schemas;
    public ExportSettings Export { get; }
    public int PageCount => _pages.Length;

    /// <summary>Captures an immutable snapshot of the session's current project; the session's own
    /// project keeps mutating after this returns without affecting the snapshot.</summary>
    public static ProjectState Capture(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The session's revision is recorded, and the session itself becomes the Owner.
        return Capture(session.Project, session.Revision, session);
    }

    /// <summary>
    /// Without a session, the revision defaults to 0 and there is no owner. For example, a page
    /// with break value 2, one quarter turn and Flagged set packs to 2 | (1 &lt;&lt; 8) | 2048 =
    /// 2306.
    /// </summary>
    public static ProjectState Capture(UnitizationProject project, long revision = 0, object? owner = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        var src = project.Pages;
        var pages = new PackedPage[src.Count];
        // Created only when the first page with text appears, so a project without notes or titles
        // allocates no list, and the constructor call receives an empty array instead.
        List<PageText>? texts = null;
        for (var j = 0; j < pages.Length; j++)
        {
            var p = src[j];
            // The (byte) cast keeps only the low 8 bits of Break, matching BreakMask.
            var bits = (byte)p.Break | (PageState.NormalizeQuarterTurns(p.QuarterTurns) << TurnsShift);
            if (p.Excluded)
                bits |= ExcludedBit;
            if (p.Flagged)
                bits |= FlaggedBit;
            if (p.Reviewed)
                bits |= ReviewedBit;
            // Either value alone sets TextBit. The stored entry keeps both, plus its page index.
            if (p.Note is not null || p.Title is not null)
            {
                bits |= TextBit;
                (texts ??= new List<PageText>()).Add(new PageText(j, p.Title, p.Note));
            }

            pages[j] = new PackedPage(p.SourceId, p.SourcePageIndex, bits);
        }

        var sources = new List<SourceFile>(project.Sources.Count);
        foreach (var s in project.Sources)
            sources.Add(new SourceFile { Id = s.Id, Path = s.Path, PageCount = s.PageCount, FileLength = s.FileLength, LastWriteTimeUtc = s.LastWriteTimeUtc, Custodian = s.Custodian });
        var schemas = new List<NumberingSchema>(project.Schemas.Count);
        foreach (var schema in project.Schemas)
            schemas.Add(schema.Clone());

        return new ProjectState(revision, owner, project.Mode, project.Name, project.PrimarySchemaId,
            sources, pages, texts?.ToArray() ?? [], schemas, project.Export.Clone());
    }

    /// <summary>Rebuilds a new, independent <see cref="UnitizationProject"/> from this snapshot.</summary>
    public UnitizationProject ToProject()
    {
        // j walks _texts in step with the pages that have TextBit, which relies on Capture having
        // stored texts in page order.
        var pages = new List<PageRecord>(_pages.Length);
        var j = 0;
        for (var i = 0; i < _pages.Length; i++)
        {
            var p = _pages[i];
            var r = new PageRecord
            {
                SourceId = p.SourceId,
                SourcePageIndex = p.SourcePageIndex,
                Break = (BreakType)(byte)(p.Bits & BreakMask),
                QuarterTurns = (p.Bits >> TurnsShift) & TurnsMask,
                Excluded = (p.Bits & ExcludedBit) != 0,
                Flagged = (p.Bits & FlaggedBit) != 0,
                Reviewed = (p.Bits & ReviewedBit) != 0,
            };
            if ((p.Bits & TextBit) != 0)
            {
                var t = _texts[j++];
                r.Title = t.Title;
                r.Note = t.Note;
            }

            pages.Add(r);
        }

        // FormatVersion is recomputed from Mode, not taken from the captured project.
        return new UnitizationProject
        {
            FormatVersion = FormatVersion,
            Name = Name,
            Mode = Mode,
            Sources = [.. _sources.Select(s => new SourceFile { Id = s.Id, Path = s.Path, PageCount = s.PageCount, FileLength = s.FileLength, LastWriteTimeUtc = s.LastWriteTimeUtc, Custodian = s.Custodian })],
            Pages = pages,
            Schemas = [.. _schemas.Select(s => s.Clone())],
            PrimarySchemaId = PrimarySchemaId,
            Export = Export.Clone(),
        };
    }

    /// <summary>Writes this snapshot as this app's save-file JSON. Pages are written in a compact
    /// form with short property names, each omitted while it holds its default.</summary>
    /// <remarks>
    /// <paramref name="options"/> is used to serialize the sources, the schemas and the export
    /// settings. <paramref name="header"/>, when present, is written as a first <c>RecoveryOf</c>
    /// (and, when known, <c>RecoveryBasedOn</c>/<c>RecoveryWrittenUtc</c>) property ahead of
    /// <c>FormatVersion</c> — see <see cref="RecoveryHeader"/>.
    /// </remarks>
    internal void WriteJson(Utf8JsonWriter writer, JsonSerializerOptions options, RecoveryHeader? header = null)
    {
        // Property order is fixed: optional recovery header, then FormatVersion, Name, Mode,
        // Sources, Pages, Schemas, PrimarySchemaId and Export.
        writer.WriteStartObject();
        if (header is not null)
            WriteRecoveryHeader(writer, header);
        writer.WriteNumber("FormatVersion", FormatVersion);
        WriteStringOrNull(writer, "Name", Name);
        // The default mode is left out; any other is written by its enum name.
        if (Mode != default)
            writer.WriteString("Mode", Mode.ToString());
        writer.WritePropertyName("Sources");
        JsonSerializer.Serialize(writer, _sources, options);
        writer.WritePropertyName("Pages");
        writer.WriteStartArray();
        // ti is the same running index into _texts that ToProject uses.
        var ti = 0;
        foreach (var p in _pages)
        {
            writer.WriteStartObject();
            // Each property is omitted when it holds its default.
            if (p.SourceId != 0)
                writer.WriteNumber("s", p.SourceId);
            if (p.SourcePageIndex != 0)
                writer.WriteNumber("p", p.SourcePageIndex);
            // For the packed value 2306, br is 2306 & 0xFF = 2 and rot is (2306 >> 8) & 3 = 1, so
            // "b":2 and "r":1 are written, plus "f":true.
            var br = p.Bits & BreakMask;
            if (br != 0)
                writer.WriteNumber("b", br);
            var rot = (p.Bits >> TurnsShift) & TurnsMask;
            if (rot != 0)
                writer.WriteNumber("r", rot);
            if ((p.Bits & ExcludedBit) != 0)
                writer.WriteBoolean("x", true);
            if ((p.Bits & FlaggedBit) != 0)
                writer.WriteBoolean("f", true);
            if ((p.Bits & TextBit) != 0)
            {
                var t = _texts[ti++];
                // Note is written before title, and a page with only one of them writes only that
                // one.
                if (t.Note is not null) writer.WriteString("n", t.Note);
                if (t.Title is not null) writer.WriteString("t", t.Title);
            }

            // Reviewed comes last, after the text properties, so the key order within a page
            // object is fixed.
            if ((p.Bits & ReviewedBit) != 0)
                writer.WriteBoolean("v", true);
            writer.WriteEndObject();
            // Flushing once more than 64 KiB is pending keeps the writer's buffer bounded for
            // projects with many pages. The final Flush after the closing brace sends whatever
            // remains.
            if (writer.BytesPending > FlushThreshold)
                writer.Flush();
        }

        writer.WriteEndArray();
        writer.WritePropertyName("Schemas");
        JsonSerializer.Serialize(writer, _schemas, options);
        WriteStringOrNull(writer, "PrimarySchemaId", PrimarySchemaId);
        writer.WritePropertyName("Export");
        JsonSerializer.Serialize(writer, Export, options);
        writer.WriteEndObject();
        writer.Flush();
    }

    // A JSON null, not an omitted property.
    private static void WriteStringOrNull(Utf8JsonWriter writer, string name, string? value)
    {
        // Unlike the page properties, Name and PrimarySchemaId are always present, written as JSON
        // null when unset.
        if (value is null)
            writer.WriteNull(name);
        else
            writer.WriteString(name, value);
    }

    // Written first, ahead of FormatVersion: RecoveryOf, then RecoveryBasedOn and
    // RecoveryWrittenUtc when they are known.
    private static void WriteRecoveryHeader(Utf8JsonWriter writer, RecoveryHeader header)
    {
        // RecoveryOf is always written when a header is given; the other two properties depend on
        // whether their values are known.
        writer.WriteString("RecoveryOf", header.RecoveryOf);
        if (header.BasedOn is { } basedOn)
        {
            writer.WriteStartObject("RecoveryBasedOn");
            writer.WriteNumber("Length", basedOn.Length);
            // Both timestamps go through ProjectSerializer.AsUtc before being written.
            writer.WriteString("LastWriteTimeUtc", ProjectSerializer.AsUtc(basedOn.LastWriteTimeUtc));
            writer.WriteEndObject();
        }

        if (header.WrittenUtc is { } writtenUtc)
            writer.WriteString("RecoveryWrittenUtc", ProjectSerializer.AsUtc(writtenUtc));
    }

    /// <summary>One page: its source, its source page index, and the break value, turn count and
    /// flags packed into an <see cref="int"/>.</summary>
    private readonly record struct PackedPage(int SourceId, int SourcePageIndex, int Bits);

    /// <summary>The <c>Note</c>/<c>Title</c> of one page, for the (few) pages that have either.</summary>
    private readonly record struct PageText(int Page, string? Title, string? Note);
}

/// <summary>The modification time and length of a unitization file at one instant — what the
/// project-level recovery file records (<see cref="RecoveryHeader.BasedOn"/>) so a later load of
/// the recovery copy can tell whether the original it was made from is still the same one.</summary>
/// <remarks>
/// Deliberately not <see cref="SourceFile"/>'s own stamp (<see cref="SourceFile.FileLength"/>,
/// <see cref="SourceFile.LastWriteTimeUtc"/>): those describe a source document, not the
/// unitization project's own file.
/// </remarks>
public readonly record struct ProjectFileStamp(long Length, DateTime LastWriteTimeUtc)
{
    /// <summary>Reads the file's current length and last-write time in UTC, or
    /// <see langword="null"/> if it can't be read or isn't there.</summary>
    public static ProjectFileStamp? TryRead(string path)
    {
        // Only IOException, UnauthorizedAccessException, ArgumentException and
        // NotSupportedException become a null result, for example from an empty or malformed path.
        // Any other exception propagates to the caller.
        try
        {
            var info = new FileInfo(path);
            // A path that doesn't exist gives null, not a stamp with zero length.
            return info.Exists ? new ProjectFileStamp(info.Length, info.LastWriteTimeUtc) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <inheritdoc/>
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"{Length} bytes, written {LastWriteTimeUtc:O}");
}
