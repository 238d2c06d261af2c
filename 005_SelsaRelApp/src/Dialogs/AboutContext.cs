using System.Windows;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// Everything <see cref="AboutWindow"/> shows and does, handed over by the owner: the licensing
/// state, the Third-party components text, and the three actions it can open or run.
/// </summary>
/// <param name="Licensing">The state it shows.</param>
/// <param name="ComponentsText">
/// The Third-party components entries, loaded once by the owner: they cannot change while the app
/// runs.
/// </param>
/// <param name="CollectDiagnostics">
/// Builds the <see cref="DiagnosticsInfo"/> for the Copy button. It is handed the owner as parent
/// so the update channel and interval it must never carry can be read from its settings.
/// </param>
/// <param name="ShowLicence">Manages the licence key: paste one, change one, or remove it.</param>
/// <param name="ShowReleaseNotes">Shows what is new in this version.</param>
/// <param name="ReportBug">Writes the bug report with the diagnostics, and opens it in an email draft.</param>
public sealed record AboutContext(
	LicensingService Licensing,
	string ComponentsText,
	Func<Window?, DiagnosticsInfo> CollectDiagnostics,
	Action<Window?> ShowLicence,
	Action<Window?> ShowReleaseNotes,
	Action<Window?> ReportBug);
