/*
 * Shows the version, the components text and the licensing state handed in through an
 * AboutContext, and turns each button into a call on that context or a local step. Every handler
 * passes this window as parent, so dialogs the owner opens sit above it. Licence management is
 * followed by a check of the locked state, which closes this window when it is locked. Third-party
 * licences opens the folder next to the executable or, failing that, shows its path. Copying
 * version info reports either the copy or a busy clipboard in a line that starts hidden.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Who it is, what it holds, and the actions that belong in a window: Third-party licences,
/// Release notes, Report a bug and Copy version info. Each action is the owner's; this window
/// shows and requests.
/// </summary>
public partial class AboutWindow : Window
{
	private readonly AboutContext _context;

	public AboutWindow(AboutContext context)
	{
		InitializeComponent();
		// A null context throws here, in the constructor, rather than on the first button press.
		_context = context ?? throw new ArgumentNullException(nameof(context));
		DataContext = context.Licensing;
		VersionText.Text = context.Licensing.Version.Display;
		ComponentsText.Text = context.ComponentsText;
		DialogHost.FocusOnLoad(this, CloseButton);
	}

	/// <summary>
	/// Where the Third-party licences live: the licenses folder next to the executable.
	/// </summary>
	public static string LicensesFolder =>
		Path.Combine(AppContext.BaseDirectory, "licenses");

	// Each action runs what the owner handed over. Managing the licence or writing the report
	// opens a dialog of its own above this one.

	private void OnManageLicence(object sender, RoutedEventArgs e)
	{
		_context.ShowLicence(this);
		// Clearing a licence you cannot enter again from anywhere locks the app. This dialog
		// underneath would read Not licensed and enabled, and Close would unlock it again on the
		// way out. So the whole window goes when nothing can follow it.
		if (_context.Licensing.IsLocked)
			Close();
	}

	private void OnReleaseNotes(object sender, RoutedEventArgs e) =>
		_context.ShowReleaseNotes(this);

	private void OnReportBug(object sender, RoutedEventArgs e) =>
		_context.ReportBug(this);

	private void OnThirdPartyLicences(object sender, RoutedEventArgs e)
	{
		string folder = LicensesFolder;
		// OpenFolder is tried only when the folder exists, because && stops at a false check; a
		// true result ends the handler here.
		if (Directory.Exists(folder) && SupportLinks.OpenFolder(folder))
			return;
		// Only reached when the folder is gone or refuses to open; the path is then the one way
		// left to find the texts.
		DialogHost.Alert(
			this,
			"Third-party licences",
			"The licence texts are in the licenses folder next to SelsaRel.exe:\n\n" + folder,
			MessageKind.Info);
	}

	private void OnCopyVersionInfo(object sender, RoutedEventArgs e)
	{
		string info = _context.CollectDiagnostics(this).ToVersionInfo();
		bool copied;
		try { Clipboard.SetText(info); copied = true; }
		// The clipboard can be held by another app for a few milliseconds at any moment. A refused
		// copy must say so, not announce a copy that did not happen.
		catch (ExternalException) { copied = false; }
		// Both styles are looked up by key through the window's resources and up to the
		// application's, and a missing key throws.
		CopiedText.Style = (Style)FindResource(copied ? "SuccessText" : "ErrorText");
		CopiedText.Text = copied
			? "Version info copied: version, build, Windows and licence edition (never the key)."
			: "The clipboard is busy. Try again in a moment.";
		// The line starts collapsed in the XAML and stays visible once shown; a later copy
		// replaces its text and style.
		CopiedText.Visibility = Visibility.Visible;
	}
}
