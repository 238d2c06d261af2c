namespace SelsaRel.Core.Export;

/// <summary>How serious a preflight <see cref="ValidationIssue"/> is: an error stops the export, a warning doesn't.</summary>
public enum IssueSeverity
{
    Error = 0,
    Warning,
}
