/*
 * The type the start screen's recent-project card template is keyed on. It holds the project's path
 * and the command that opens it, and derives what the card shows from the path on each read; the
 * review and numbering lines come from the project file, read once per row.
 */
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Resources.OpenCard;

/// <summary>
/// One row of the start screen's recent-projects card; the card's template is chosen by this type.
/// </summary>
public sealed class RecentProjectRow
{
    private readonly string _path;

    /// <summary>The project file's summary, read on first use; null when the file can't be read.</summary>
    private readonly Lazy<ProjectSummary?> _summary;

    public RecentProjectRow(string path, IRelayCommand open)
    {
        _path = path;
        OpenProjectCommand = open;
        _summary = new Lazy<ProjectSummary?>(ReadSummary);
    }

    /// <summary>The project file's name, as the card's title.</summary>
    public string FileName => Path.GetFileName(_path);

    /// <summary>The folder the project lives in, shown as the card's clickable pill.</summary>
    public string ProjectFolder => Path.GetDirectoryName(_path) ?? "";

    /// <summary>The full path, as the pill's help text.</summary>
    public string ProjectPath => _path;

    /// <summary>What the pill runs: opens the project.</summary>
    public IRelayCommand OpenProjectCommand { get; }

    /// <summary>The reviewed pages of all pages, such as "45 of 120 pages reviewed"; empty without pages or a readable file.</summary>
    public string PageProgress => _summary.Value is { PageCount: > 0 } summary
        ? ProjectSummary.Number(summary.ReviewedPageCount) + " of " + ProjectSummary.Pages(summary.PageCount) + " reviewed"
        : "";

    /// <summary>
    /// The production's numbering summary: the primary set and its id range, such as "Bates: ABC0001 – ABC0120";
    /// for a Split &amp; Name project, which has no numbering, how its documents are named.
    /// </summary>
    public string ProductionSummary => _summary.Value switch
    {
        { NumberingSets: [var primary, ..] } => primary.Name + ": " + primary.RangeText,
        { IsSplitName: true } summary => summary.NamesText,
        _ => "",
    };

    /// <summary>How long ago the project file was last written, or empty when it can't be read.</summary>
    public string RelativeAge
    {
        get
        {
            var written = File.Exists(_path) ? File.GetLastWriteTime(_path) : (DateTime?)null;
            if (written is null)
                return "";
            var age = DateTime.Now - written.Value;
            return age.TotalHours < 1 ? "just now"
                : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago"
                : $"{(int)age.TotalDays} d ago";
        }
    }

    /// <summary>Reads the project file and summarizes it as the project information window does; null when it can't be read.</summary>
    private ProjectSummary? ReadSummary()
    {
        if (!File.Exists(_path))
            return null;
        try
        {
            return ProjectSummary.Build(new ProjectSession(ProjectSerializer.Load(_path), _path));
        }
        catch (Exception ex)
        {
            // A card line is never worth a failure of the start screen.
            AppLog.Warn("The recent project " + _path + " couldn't be summarized", ex);
            return null;
        }
    }
}
