using SelsaRel.Core.Editing;

namespace SelsaRel.App.Dialogs;

/// <summary>What the New project dialog decided.</summary>
/// <param name="Setup">The validated project setup: naming, start number, output folder, and mode.</param>
/// <param name="OpenProductionSettings">
/// Whether to open that mode's settings dialog right away: Production settings in Production mode,
/// Export settings in Split by Name mode.
/// </param>
public sealed record NewProjectChoice(NewProjectSetup Setup, bool OpenProductionSettings);
