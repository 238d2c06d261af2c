/*
 * Defines an immutable export log event stamped with elapsed time, counted as an issue when it is
 * a warning or error.
 */
using System.Runtime.CompilerServices;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

public sealed record ExportLogEntry(
  TimeSpan At,
  ExportLogKind Kind,
  string Text,
  int? PageIndex = null)
{
  public bool IsIssue => Kind is ExportLogKind.Issue or ExportLogKind.OcrFailures;
  public string Time => ExportEventLog.FormatTime(At);
  public override string ToString() => Time + "  " + Text;
}
