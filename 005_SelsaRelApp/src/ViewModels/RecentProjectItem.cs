/*
 * Wraps one recent-project path and derives every displayed value from it on each read, so the
 * item holds only the path.
 */
namespace SelsaRel.App.ViewModels;

/// <summary>
/// One entry of the File menu's recent-projects submenu: the file's name for display, its full path for
/// opening it, its folder as a tooltip.
/// </summary>
public sealed class RecentProjectItem
{
	public RecentProjectItem(string path)
	{
		Path = path;
	}

	/// <summary>
	/// For example C:\Work\box_7.dat gives Name box_7, Folder C:\Work and MenuHeader box__7; a path
	/// with no directory part gives an empty Folder.
	/// </summary>
	public string Path { get; }

	/// <summary>
	/// The file name without its extension.
	/// </summary>
	public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

	/// <summary>The folder it lives in — the menu entry's tooltip, and the hint that tells same-named projects apart.</summary>
	public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";

	/// <summary>
	/// The header the recent-projects menu item shows: Name with every "_" doubled, so WPF shows the
	/// underscore literally instead of turning the next letter into an access key.
	/// </summary>
	public string MenuHeader => Name.Replace("_", "__", StringComparison.Ordinal);
}
