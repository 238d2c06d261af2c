/*
 * Lets the user pick three bookmark start options and previews what they would produce through the
 * describe callback the owner passes in. Every toggle reruns UpdateResult, which rebuilds Options
 * from the checkboxes, shows the description, and enables Unitize only when at least one box is
 * ticked. Unitize sets DialogResult true, and the owner reads Options afterwards.
 */
using System.Windows;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// What to build under the bookmarks: the three starts of <see cref="AutoUnitizeOptions"/>, one
/// switch each, with the units it would make said as they are toggled.
/// </summary>
public partial class AutoUnitizeWindow : Window
{
	public AutoUnitizeWindow(string found, Func<AutoUnitizeOptions, string> describe)
	{
		InitializeComponent();
		_describe = describe;
		FoundText.Text = found;
		// _ready turns true only after _describe is set, and UpdateResult then runs once by hand
		// so the opening text and button state match the boxes.
		_ready = true;
		UpdateResult();
		DialogHost.FocusOnLoad(this, TopLevelInput);
	}

	private readonly Func<AutoUnitizeOptions, string> _describe;
	private readonly bool _ready;

	/// <summary>The chosen starts, read from the switches when Unitize is pressed.</summary>
	public AutoUnitizeOptions Options => new(
		TopLevelInput.IsChecked == true,
		SecondLevelInput.IsChecked == true,
		TitlesInput.IsChecked == true);

	private void OnOptionChanged(object sender, RoutedEventArgs e)
	{
		// The first Checked can raise before InitializeComponent finishes wiring this up:
		// InitializeComponent sets the checkboxes while _describe is still unassigned.
		if (_ready)
			UpdateResult();
	}

	private void UpdateResult()
	{
		// Describing is the core's job; it can throw and must not leave no words where the
		// result would be.
		string result;
		try { result = _describe(Options); }
		catch (Exception ex)
		{
			AppLog.Warn("Describing the auto-unitize options failed", ex);
			result = "";
		}
		// For example, all three boxes unticked leave Unitize disabled, and ticking any one
		// enables it.
		ResultText.Text = result;
		// Nothing ticked would rebuild what is already there, so the button goes.
		ApplyButton.IsEnabled = Options is not { TopLevelStartsDocuments: false, SecondLevelStartsAttachments: false, UseTitlesAsDocumentTitles: false };
	}

	private void OnApply(object sender, RoutedEventArgs e)
	{
		if (!ApplyButton.IsEnabled)
			return;
		// Setting DialogResult closes a window shown with ShowDialog, and ShowDialog then returns
		// true.
		DialogResult = true;
	}
}
