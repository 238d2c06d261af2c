/*
 * Turns update state into the exact strings the UI shows; every member is a constant or a pure
 * function of its arguments. UpdateState picks the chip's text, glyph, tooltip, automation name
 * and help, and the window's view. UpdateToastKind picks the toast's line and action.
 * UpdateCheckOutcome and UpdateUnsupportedReason pick the message a forced check ends with. Three
 * private helpers keep the wording consistent. Product names the version or falls back to "the
 * update". Percent clamps to 0–100 and formats with the current culture. WithDetail appends an
 * error after a blank line. States with no chip get empty strings.
 */
using System.Globalization;

namespace SelsaRel.Updates;

/// <summary>
/// One thing to put on screen about updates, and whether it is a warning (a failed check,
/// a refused answer) or background information (up to date, can't update here).
/// </summary>
/// <param name="OffersDownloadPage">Whether to offer the "Open download page" button.</param>
public sealed record UpdateMessage(string Text, bool IsWarning = false, bool OffersDownloadPage = false);

/// <summary>
/// The Update available window's status, hint and buttons for a state.
/// </summary>
public sealed record UpdateWindowView(string Status, string Hint, bool CanDownload, bool CanCancelDownload, bool CanRestart, bool ShowsProgress, string CloseButton);

/// <summary>
/// The wording of the update flow in English: the title-bar chip, the Help menu, the
/// Update available window, the toast and the messages.
/// Pure functions of state and values, so a test checks the exact wording; the windows
/// put them on screen verbatim.
/// </summary>
public static class UpdateText {
	/// <summary>The download symbol (Segoe MDL2 Assets), the chip while an update is available or downloading.</summary>
	public const string DownloadGlyph = "\uE896";
	/// <summary>The restart symbol (Segoe MDL2 Assets), the chip once the update is downloaded and waits for a restart.</summary>
	public const string RestartGlyph = "\uE72C";

	/// <summary>The download page to name in the Update available window.</summary>
	public const string DownloadPageText = "app-downloads.example/download";

	/// <summary>Underlines O.</summary>
	public const string OpenDownloadPageButton = "_Open download page";

	/// <summary>The toast's keyboard hint: the menu path to the update check.</summary>
	public const string ToastKeyboardHelp = "From the keyboard: Help › Check for updates… (Alt+H, then U).";

	/// <summary>The toast's dismiss button's name.</summary>
	public const string DismissName = "Dismiss";

	/// <summary>The update check's title.</summary>
	public const string CheckTitle = "Check for updates";

	/// <summary>The window's status while a check is under way.</summary>
	public const string CheckingStatus = "Checking for updates…";

	/// <summary>Help menu entry when updates are managed by policy.</summary>
	public const string ManagedByPolicyMenu = "Updates are managed by your IT department";

	/// <summary>The chip's text and the window's title when an update is downloaded and waiting.</summary>
	public const string RestartTitle = "Restart to update";

	/// <summary>Why a restart waits while an export is under way.</summary>
	public const string RestartDuringExport = "Restart when the export finishes. The update stays ready, and if you don't restart it's applied when you quit SelsaRel.";

	/// <summary>Why a restart waits while another operation is under way.</summary>
	public const string RestartWhenIdle = "Restart to update once the current operation finishes.";

	/// <summary>When a restart is asked for but no update is downloaded.</summary>
	public const string RestartNotReady = "There is no downloaded update to apply. Help › Check for updates… looks for one.";

	/// <summary>The chip's text and window title in Available when no version is known.</summary>
	public const string WindowTitle = "Update available";

	/// <summary>Underlines L.</summary>
	public const string LaterButton = "_Later";

	/// <summary>Underlines C.</summary>
	public const string CloseButton = "_Close";

	/// <summary>The release notes placeholder when the feed carries none.</summary>
	public const string NoNotes = "This update came without release notes.";

	/// <summary>The part of an error message that says a project file is from a newer SelsaRel.</summary>
	public const string NewerProjectMarker = "newer version of SelsaRel";

	/// <summary>The Help menu's item (underlines U).</summary>
	public const string CheckForUpdatesButton = "Check for _updates";

	/// <summary>Whether the chip is on the title bar at all.</summary>
	public static bool ShowsChip(UpdateState state) => state is UpdateState.Available or UpdateState.Downloading or UpdateState.Ready;

	/// <summary>The chip's visible words.</summary>
	public static string ChipText(UpdateState state, UpdateOffer? offer, int percent) => state switch {
		UpdateState.Available => offer is null ? WindowTitle : "Update " + offer.Version,
		UpdateState.Downloading => "Downloading " + Percent(percent),
		UpdateState.Ready => RestartTitle,
		_ => "",
	};

	/// <summary>
	/// The chip's symbol: the download symbol while an update is available or downloading;
	/// the restart symbol once the update waits for a restart.
	/// </summary>
	public static string ChipGlyph(UpdateState state) => state switch {
		UpdateState.Available or UpdateState.Downloading => DownloadGlyph,
		UpdateState.Ready => RestartGlyph,
		_ => "",
	};

	/// <summary>
	/// The chip's tooltip: what the state means and what clicking does, with the last error
	/// added; empty when there is no chip.
	/// </summary>
	public static string ChipToolTip(UpdateState state, UpdateOffer? offer, string currentVersion, int percent, string? lastError = null) {
		// Example: Downloading at 150 % with no offer reads "Downloading the update: 100 %. You
		// can keep working. …", because Percent clamps and Product falls back to the lower-case
		// noun. Available puts currentVersion in the sentence as passed, so an empty version
		// leaves "(you have )". Any state other than the three chip states gives an empty tip.
		var tip = state switch {
			UpdateState.Available => Product(offer) + " is available (you have " + currentVersion + "). Click to download it in the background; Help › Check for updates… shows what's new.",
			UpdateState.Downloading => $"Downloading {Product(offer, lower: true)}: {Percent(percent)}. You can keep working. " +
				"Click to see the progress or cancel the download.",
			UpdateState.Ready => Product(offer) + " is downloaded and ready. Click to restart SelsaRel and update now (you're asked to save first); otherwise it updates when you quit SelsaRel.",
			_ => "",
		};
		// The length test keeps a stored error from becoming a tooltip in a state without a chip.
		// WithDetail on an empty tip would return a blank line followed by the error.
		return tip.Length == 0 ? "" : WithDetail(tip, lastError);
	}

	/// <summary>The chip's automation name (what a screen reader says while it is focused).</summary>
	public static string ChipName(UpdateState state, UpdateOffer? offer, int percent) => state switch {
		UpdateState.Available => Product(offer) + " is available",
		UpdateState.Downloading => "Downloading " + Product(offer, lower: true) + ", " + Percent(percent),
		UpdateState.Ready => "Restart to update to " + Product(offer, lower: true),
		_ => "",
	};

	/// <summary>
	/// The chip's help text: what clicking it does.
	/// </summary>
	public static string ChipHelp(UpdateState state) => state switch {
		UpdateState.Available => "Downloads the update in the background",
		UpdateState.Downloading => "Opens the Update available window: the progress, and Cancel download",
		UpdateState.Ready => "Restarts SelsaRel and applies the update",
		_ => "",
	};

	/// <summary>The Update available window's title for a state.</summary>
	public static string TitleSuffix(UpdateState state, UpdateOffer? offer) => state switch {
		UpdateState.Available => offer is null ? WindowTitle : "Update " + offer.Version + " available",
		UpdateState.Downloading => "Downloading update",
		UpdateState.Ready => RestartTitle,
		_ => "",
	};

	/// <summary>The toast's kind for a notice: Ready for a downloaded update, else Available.</summary>
	public static UpdateToastKind ToastKind(UpdateNoticeKind kind) => kind switch {
		UpdateNoticeKind.Ready => UpdateToastKind.Ready,
		_ => UpdateToastKind.Available,
	};

	/// <summary>The toast's line ("SelsaRel 0.1.42 is available"); the version part is left out without one.</summary>
	public static string ToastText(UpdateToastKind kind, string version) {
		// A null, empty or blank version drops the product part, and every kind has its own
		// sentence for that case. A version with blanks around it is trimmed. Example: Ready with
		// " 0.1.42 " gives "SelsaRel 0.1.42 is ready", and with "" gives "The update is ready".
		// VersionLine passes its optional shownVersion here, so a null from there lands in the
		// same fallback.
		var product = string.IsNullOrWhiteSpace(version) ? "" : "SelsaRel " + version.Trim();
		// Available, and any kind other than Ready, DownloadFailed and NotInstalled, reads as an
		// available update. This matches ToastKind, which maps every notice but Ready to
		// Available, and ToastAction and ToastActionHelp, which fall back to "View" and the window
		// the same way.
		return kind switch {
			UpdateToastKind.Ready => product.Length > 0 ? product + " is ready" : "The update is ready",
			UpdateToastKind.DownloadFailed => product.Length > 0 ? "The download of " + product + " didn't finish" : "The update's download didn't finish",
			UpdateToastKind.NotInstalled => product.Length > 0 ? product + " wasn't installed" : "The update wasn't installed",
			_ => product.Length > 0 ? product + " is available" : "An update is available",
		};
	}

	/// <summary>The toast's action button text.</summary>
	public static string ToastAction(UpdateToastKind kind) => kind switch {
		UpdateToastKind.Ready => "Restart now",
		UpdateToastKind.NotInstalled => "Details",
		_ => "View",
	};

	/// <summary>The toast's action tooltip.</summary>
	public static string ToastActionHelp(UpdateToastKind kind) => kind switch {
		UpdateToastKind.Ready => "Restarts SelsaRel and applies the update (asks to save first)",
		UpdateToastKind.DownloadFailed => "Opens the Update available window, which says why and can download it again",
		UpdateToastKind.NotInstalled => "Says why the update wasn't installed",
		_ => "Opens the Update available window",
	};

	/// <summary>
	/// The details for an update that wasn't installed: the error, or a default sentence
	/// without one.
	/// </summary>
	public static string NotInstalledDetails(string? lastError)
		=> string.IsNullOrWhiteSpace(lastError)
			? "The update wasn't installed. Help › Check for updates… tries again."
			: lastError.Trim();

	/// <summary>The message a finished forced check ended with, or null when the window is the answer.</summary>
	public static UpdateMessage? CheckResult(UpdateCheckOutcome outcome, string currentVersion, UpdateUnsupportedReason reason, string? lastError) => outcome switch {
		UpdateCheckOutcome.Available or UpdateCheckOutcome.AlreadyReady => null, // the window is its own answer
		UpdateCheckOutcome.UpToDate => new UpdateMessage("SelsaRel " + currentVersion + " is up to date."),
		UpdateCheckOutcome.Unsupported => UnsupportedMessage(reason),
		UpdateCheckOutcome.Unreachable => new UpdateMessage(WithDetail("Can't reach the update server. Check the internet connection (or the proxy) and try again later. The latest version is always at app-downloads.example/download.", string.Equals(lastError?.Trim(), "Can't reach the update server.", StringComparison.Ordinal) ? null : lastError), IsWarning: true, OffersDownloadPage: true),
		UpdateCheckOutcome.Refused => new UpdateMessage(WithDetail("The update server's answer didn't pass SelsaRel's checks, so nothing was downloaded. Try again later; if this keeps happening, get the latest version from app-downloads.example/download.", lastError), IsWarning: true, OffersDownloadPage: true),
		_ => new UpdateMessage(WithDetail("The check for updates didn't finish. Try again later.", lastError), IsWarning: true),
	};

	/// <summary>Why this copy can't update itself, in the app's plain words (one source for the Help menu, the window and a message).</summary>
	public static string Unsupported(UpdateUnsupportedReason reason) => reason switch {
		UpdateUnsupportedReason.NotInstalled => "This copy of SelsaRel wasn't installed with its setup program, so it can't update itself. The latest version is at app-downloads.example/download.",
		UpdateUnsupportedReason.ManagedByPolicy => "Updates are managed by your IT department.",
		UpdateUnsupportedReason.InstallFolderReadOnly => "SelsaRel can't update itself here: your account can't change the folder it's installed in. Your IT department installs new versions.",
		_ => "",
	};

	/// <summary>The "can't update" message, offering the download page when the copy wasn't installed with its setup program.</summary>
	public static UpdateMessage UnsupportedMessage(UpdateUnsupportedReason reason)
		=> new(Unsupported(reason), IsWarning: false, OffersDownloadPage: reason == UpdateUnsupportedReason.NotInstalled);

	/// <summary>The automatic check's tip: why this copy can't update when updates are off, else what the check does.</summary>
	public static string AutoCheckToolTip(UpdateState state, UpdateUnsupportedReason reason)
		=> state == default
			? Unsupported(reason)
			: "Looks for a new version about 10 s after SelsaRel starts and once a day while it runs, and says so when there is one. Help › Check for updates… works either way.";

	/// <summary>When the update couldn't be started at the restart.</summary>
	public static string RestartFailed(string? lastError)
		=> WithDetail("SelsaRel couldn't start the update, so it stays open. Help › Check for updates… tries again.", lastError);

	/// <summary>The window's version line: the update and the current version, up to date, or the update that wasn't installed.</summary>
	public static string VersionLine(UpdateOffer? offer, string currentVersion, string? lastError = null, string? shownVersion = null)
		=> offer is not null ? "SelsaRel " + offer.Version + " — you have " + currentVersion
			: string.IsNullOrWhiteSpace(lastError)
				? "SelsaRel " + currentVersion + " is up to date"
				: ToastText(UpdateToastKind.NotInstalled, shownVersion);

	/// <summary>The download size on its own line, "" when unknown.</summary>
	public static string SizeLine(long downloadBytes, string formattedSize) => downloadBytes <= 0 ? "" : "Download size: " + formattedSize;

	/// <summary>The download's progress in words.</summary>
	public static string ProgressText(int percent) => "Downloading " + Percent(percent);

	/// <summary>
	/// The Update available window's status, hint and buttons for a state.
	/// </summary>
	public static UpdateWindowView Window(UpdateState state, int percent, string? lastError = null) => state switch {
		UpdateState.Available => new(Status: "", "Download closes this window and goes on in the background while you work (the status bar shows how far it has got); the update is applied when you restart.", CanDownload: true, CanCancelDownload: false, CanRestart: false, ShowsProgress: false, CloseButton: LaterButton),
		UpdateState.Downloading => new(Status: ProgressText(percent), "Close this window and keep working: the download goes on.", CanDownload: false, CanCancelDownload: true, CanRestart: false, ShowsProgress: true, CloseButton: CloseButton),
		UpdateState.Ready => new("Downloaded and ready.", "Restart now to update (you're asked to save first), or SelsaRel updates itself when you next quit it.", CanDownload: false, CanCancelDownload: false, CanRestart: true, ShowsProgress: false, CloseButton: LaterButton),
		UpdateState.Checking => new(CheckingStatus, "", CanDownload: false, CanCancelDownload: false, CanRestart: false, ShowsProgress: false, CloseButton: CloseButton),
		_ => new(string.IsNullOrWhiteSpace(lastError) ? "No update is available right now." : "", "", CanDownload: false, CanCancelDownload: false, CanRestart: false, ShowsProgress: false, CloseButton: CloseButton),
	};

	/// <summary>Whether an error message says a project file is from a newer SelsaRel.</summary>
	public static bool IsNewerProjectError(string? message) => message is not null && message.Contains(NewerProjectMarker, StringComparison.Ordinal);

	/// <summary>
	/// "SelsaRel 0.1.42" where a version is known and the plain noun otherwise;
	/// lower-cased for use inside a sentence ("Downloading the update").
	/// </summary>
	static string Product(UpdateOffer? offer, bool lower = false) => offer is null ? lower ? "the update" : "The update" : "SelsaRel " + offer.Version;

	/// <summary>The percent in words, clamped to 0–100.</summary>
	static string Percent(int percent) => Math.Clamp(percent, 0, 100).ToString(CultureInfo.CurrentCulture) + " %";

	/// <summary>The text with the detail added after a blank line, when there is one.</summary>
	static string WithDetail(string text, string? detail) => string.IsNullOrWhiteSpace(detail) ? text : text + "\n\n" + detail.Trim();

	/// <summary>
	/// The download page as a Uri, with a trailing slash. DownloadPageText and the sentences in
	/// CheckResult and Unsupported spell the same page inline without a scheme. Moving the page
	/// means changing those strings too, and the tests that check the exact wording.
	/// </summary>
	public static Uri DownloadPage { get; } = new("https://app-downloads.example/download/");
}
