/*
 * The type the start screen's recent-project card template is keyed on. It holds the project's path
 * and the command that opens it, and derives what the card shows from the path on each read.
 */
using CommunityToolkit.Mvvm.Input;

namespace SelsaRel.App.Resources.OpenCard;

/// <summary>
/// One row of the start screen's recent-projects card; the card's template is chosen by this type.
/// </summary>
public sealed class RecentProjectRow
{
    private readonly string _path;

    public RecentProjectRow(string path, IRelayCommand open)
    {
        _path = path;
        LocateImageDirectoryCommand = open;
    }

    /// <summary>The project file's name, as the card's title.</summary>
    public string FileName => Path.GetFileName(_path);

    /// <summary>The folder the project lives in, shown as the card's clickable pill.</summary>
    public string ImageDirectory => Path.GetDirectoryName(_path) ?? "";

    /// <summary>The full path, as the pill's help text.</summary>
    public string ImageDirectoryTooltip => _path;

    /// <summary>What the pill runs: opens the project.</summary>
    public IRelayCommand LocateImageDirectoryCommand { get; }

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
}
