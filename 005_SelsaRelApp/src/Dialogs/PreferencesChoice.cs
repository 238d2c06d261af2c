using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// What saving the Preferences page produced, read back once the dialog closes.
/// </summary>
public sealed record PreferencesChoice(string DefaultOutputFolder, AppTheme Theme);
