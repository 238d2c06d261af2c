/*
 * Builds what the bookmark review window lists: a record for each opened file, a section for each
 * file with its heading text, and a row for each bookmark with a split switch and an editable
 * name. A row whose page another bookmark already splits is tied to that owner row: it can never
 * split, and it raises SharedPageText again whenever the owner is renamed. A row calls the changed
 * callback it was given only when its split value really flips. Names are kept as typed and
 * checked on each edit, and ToChoice cleans them into a BookmarkChoice keyed by source id and
 * bookmark index.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Numbering;

namespace SelsaRel.App.Dialogs;

/// <summary>One opened file and the bookmarks the window reads from it.</summary>
/// <param name="SourceId">Its place in the list of opened files, which is what a choice names.</param>
/// <param name="FileName">The name the window shows.</param>
/// <param name="PageCount">Pages in the file, to keep a point past them out of reach.</param>
/// <param name="Bookmarks">Its bookmark tree, read depth-first in reading order.</param>
public sealed record BookmarkReviewFile(
	int SourceId,
	string FileName,
	int PageCount,
	IReadOnlyList<ImportBookmark> Bookmarks);

/// <summary>One file and its bookmarks, named the way the window shows them.</summary>
public sealed class BookmarkReviewSection
{
	/// <summary>
	/// listed and noPage are counts the caller supplies; for example, "a.pdf" with 1234 listed and
	/// 1 with no page gives "a.pdf · 1,234 bookmarks" in an English culture, and "1 bookmark points
	/// at no page".
	/// </summary>
	internal BookmarkReviewSection(BookmarkReviewFile file, int listed, int noPage)
	{
		File = file;
		// With zero bookmarks listed, the heading says the file stays as one document.
		Heading = listed == 0
			? file.FileName + " · no bookmarks: 1 document"
			: file.FileName + " · " + Count(listed, "bookmark");
		// Zero gives an empty text, which makes HasNoPageText false, so ToString returns the
		// heading alone.
		NoPageText = noPage == 0 ? "" : Count(noPage, "bookmark") + " " + (noPage == 1 ? "points" : "point") + " at no page";
	}

	/// <summary>The file these bookmarks are read from.</summary>
	public BookmarkReviewFile File { get; }

	/// <summary>The file name with its bookmark count, as a section heading reads.</summary>
	public string Heading { get; }

	/// <summary>How many bookmarks point at no page at all, said apart from the ones on a page.</summary>
	public string NoPageText { get; }

	/// <summary>Whether any bookmark in the file points at no page.</summary>
	public bool HasNoPageText => NoPageText.Length > 0;

	/// <inheritdoc />
	public override string ToString() => HasNoPageText ? Heading + ", " + NoPageText : Heading;

	/// <summary>
	/// N0 formats in the current culture with group separators and no decimals; only exactly 1
	/// drops the plural s, so 0 reads "0 bookmarks".
	/// </summary>
	internal static string Count(int n, string noun) => n.ToString("N0", CultureInfo.CurrentCulture) + " " + noun + (n == 1 ? "" : "s");
}

/// <summary>
/// One bookmark in <see cref="BookmarkReviewWindow"/>'s list: whether it splits the unit its page
/// holds, and the name that unit gets.
/// </summary>
public sealed class BookmarkReviewRow : ObservableObject
{
	/// <summary>
	/// Called only when Split really changes value; renames never call it.
	/// </summary>
	private readonly Action _changed;
	private bool _split;
	/// <summary>
	/// Holds the name as typed, which may still have a Problem; cleaning happens again in ToChoice.
	/// </summary>
	private string _name;
	private string _problem = "";

	/// <summary>
	/// pageOwner is the row that already splits the same page, or null; it fixes CanSplit for the
	/// row's whole life.
	/// </summary>
	internal BookmarkReviewRow(
		BookmarkReviewSection section, ImportBookmark bookmark, BookmarkReviewRow? pageOwner, Action changed)
	{
		Section = section;
		Bookmark = bookmark;
		PageOwner = pageOwner;
		_changed = changed;
		// The opening name is the bookmark's title, cleaned, with whatever it cannot be named said
		// as its Problem.
		_name = SplitNaming.CleanTyped(bookmark.Title, out string? openingProblem);
		_problem = openingProblem ?? "";
		// A top-level bookmark that owns its page starts out split.
		_split = CanSplit && bookmark.Level == 0;
		// The other bookmark on this page is named in SharedPageText, so its renames move it.
		if (pageOwner is not null)
			pageOwner.PropertyChanged += (_, e) =>
			{
				// Only Name changes on the owner are passed on, as SharedPageText quotes the
				// owner's name.
				if (e.PropertyName == nameof(Name))
					OnPropertyChanged(nameof(SharedPageText));
			};
	}

	/// <summary>The file's section.</summary>
	public BookmarkReviewSection Section { get; }

	/// <summary>The bookmark itself, its title included, unaffected by the window's rename box which uses <see cref="Name"/> instead.</summary>
	public ImportBookmark Bookmark { get; }

	/// <summary>The bookmark's depth, zero at the top.</summary>
	public int Level => Bookmark.Level;

	/// <summary>The other bookmark on this page, when one already splits it.</summary>
	public BookmarkReviewRow? PageOwner { get; }

	/// <summary>
	/// Whether this row gets the unit split control at all: only when no other bookmark already
	/// splits its page.
	/// </summary>
	public bool CanSplit => PageOwner is null;

	/// <summary>The page, in the view's one-based words, as the list's own column shows it.</summary>
	public string PageText => "p. " + (Bookmark.SourcePageIndex + 1).ToString("N0", CultureInfo.CurrentCulture);

	/// <summary>What the title is shifted by, one level at a time.</summary>
	public const double IndentPerLevel = 16;

	/// <summary>The deepest level the indent still grows for.</summary>
	private const int MaxIndentLevels = 8;

	/// <summary>The indent to show: capped at eight levels, as more changes nothing to see.</summary>
	public double Indent => Math.Min(Level, MaxIndentLevels) * IndentPerLevel;

	/// <summary>Whether this bookmark's page is split apart into a unit of its own.</summary>
	public bool Split
	{
		get => _split;
		set
		{
			// A bookmark whose page another one already splits cannot split it again: the value
			// is forced back out here.
			bool effective = value && CanSplit;
			// Example: on a row with an owner, setting true gives effective false; _split is
			// already false, so SetProperty returns false and the else branch raises Split, which
			// unchecks the box.
			if (SetProperty(ref _split, effective))
				_changed();
			// A refused change still tells the box, so it resets itself to the stored value.
			else if (value != effective)
				OnPropertyChanged(nameof(Split));
		}
	}

	/// <summary>
	/// What the unit is called. A name that cannot stand is cleaned when the choice is made, and
	/// <see cref="Problem"/> says why.
	/// </summary>
	public string Name
	{
		get => _name;
		set
		{
			// Null becomes empty, and an unchanged value returns before Problem is worked out
			// again.
			if (!SetProperty(ref _name, value ?? ""))
				return;
			// The cleaned text is thrown away here: Name keeps what was typed, and only Problem is
			// updated.
			SplitNaming.CleanTyped(_name, out string? problem);
			Problem = problem ?? "";
		}
	}

	/// <summary>What is wrong with the name as typed, or empty when nothing is.</summary>
	public string Problem
	{
		get => _problem;
		private set
		{
			// HasProblem is read from Problem, so it is raised only when Problem actually changes.
			if (SetProperty(ref _problem, value))
				OnPropertyChanged(nameof(HasProblem));
		}
	}

	/// <summary>Whether the name as typed has a problem.</summary>
	public bool HasProblem => Problem.Length > 0;

	/// <summary>The other bookmark that already splits this one's page, or empty when none does.</summary>
	public string SharedPageText
	{
		get
		{
			BookmarkReviewRow? owner = PageOwner;
			// Example: an owner named "Exhibit A" on page index 4 gives "Another bookmark splits
			// p. 5 (Exhibit A)".
			return owner is null ? "" : $"Another bookmark splits {PageText} ({owner.Name})";
		}
	}

	/// <summary>Whether another bookmark already splits this one's page.</summary>
	public bool HasSharedPage => SharedPageText.Length > 0;

	/// <inheritdoc />
	public override string ToString()
	{
		// Page and level are made one-based here, so level 0 reads "level 1"; the page number has
		// no group separators, unlike PageText.
		return $"{Name}, page {Bookmark.SourcePageIndex + 1}, level {Level + 1}, " +
			(CanSplit
				? Split
					? "splits here"
					: "not split"
				: "another bookmark splits this page");
	}

	/// <summary>This row's choice, its new name included: the import applies it when Unitize is pressed.</summary>
	public BookmarkChoice ToChoice() => new(
		Bookmark.SourceId,
		Bookmark.Index,
		Split,
		SplitNaming.CleanTyped(Name, out _));
}
