/*
 * The default output folder as the Preferences window shows and stores it. The setting holds null
 * for the standard folder (so it follows the Documents folder if that moves) and a path otherwise;
 * the window always shows a path.
 */
using SelsaRel.Core.Editing;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Dialogs;

/// <summary>Converts the default output folder between its setting and the text shown.</summary>
public static class DefaultOutputFolder
{
    /// <summary>The folder to show for a setting: the standard folder when none is set.</summary>
    public static string ForDisplay(string? setting) =>
        string.IsNullOrWhiteSpace(setting) ? AppSettings.FallbackOutputFolder : setting.Trim();

    /// <summary>The setting for a shown folder: null for the standard folder, else the trimmed path.</summary>
    public static string? ToSetting(string? shown) => IsFallback(shown) ? null : shown!.Trim();

    /// <summary>Whether the shown folder is the standard one (or empty, which stands for it).</summary>
    public static bool IsFallback(string? shown) =>
        string.IsNullOrWhiteSpace(shown)
        || string.Equals(Normal(shown), Normal(AppSettings.FallbackOutputFolder), StringComparison.OrdinalIgnoreCase);

    /// <summary>Why the shown folder can't be the default; null when it can.</summary>
    public static string? Problem(string? shown) => NewProjectSetup.OutputFolderProblem(shown);

    private static string Normal(string path) =>
        RecoveryCopies.NormalizeFolder(path) ?? path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
