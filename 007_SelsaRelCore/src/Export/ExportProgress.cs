/*
 * A progress report: stage, completed and total counts, and the current item.
 */
namespace SelsaRel.Core.Export;

public readonly record struct ExportProgress(ExportStage Stage, int Completed, int Total, string CurrentItem);
