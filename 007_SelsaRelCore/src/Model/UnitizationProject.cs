/*
 * The editable project: its name and mode, the source files, one record per page in production
 * order, the numbering schemas and the export settings. The format version written to disk follows
 * from the mode, and new source ids count up from the highest one in use.
 */
using SelsaRel.Core.Export;
using SelsaRel.Core.Numbering;

namespace SelsaRel.Core.Model;

/// <summary>A unitization project as it is edited and saved.</summary>
public sealed class UnitizationProject
{
    /// <summary>The format version read from the file; on save it is taken from
    /// <see cref="FormatVersionFor"/>.</summary>
    public int FormatVersion { get; set; } = FormatVersionFor(ProjectMode.Production);

    public string Name { get; set; } = "Untitled";
    public ProjectMode Mode { get; set; }
    public List<SourceFile> Sources { get; set; } = [];
    public List<PageRecord> Pages { get; set; } = [];
    public List<NumberingSchema> Schemas { get; set; } = [NumberingSchema.CreateDefault()];
    public string? PrimarySchemaId { get; set; }
    public ExportSettings Export { get; set; } = new();

    /// <summary>The schema named by <see cref="PrimarySchemaId"/>, or the first schema when none
    /// matches.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public NumberingSchema PrimarySchema
        => Schemas.FirstOrDefault(s => s.Id == PrimarySchemaId) ?? Schemas[0];

    /// <summary>Split &amp; Name projects are written as format 2, so a version that only knows
    /// format 1 refuses them; every other project is format 1.</summary>
    public static int FormatVersionFor(ProjectMode mode) => mode == ProjectMode.SplitName ? 2 : 1;

    /// <summary>One more than the highest source id in use, or 1 for a project without sources.</summary>
    public int NextSourceId() => Sources.Count == 0 ? 1 : Sources.Max(s => s.Id) + 1;

    /// <summary>The source with this id, or <c>null</c>.</summary>
    public SourceFile? FindSource(int id) => Sources.Find(s => s.Id == id);
}
