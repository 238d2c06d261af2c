/*
 * Collects preflight issues, each with a severity and an optional page index.
 */
namespace SelsaRel.Core.Export;

public sealed record ValidationIssue(IssueSeverity Severity, string Message, int? PageIndex = null);

public sealed class ExportValidationResult
{
    public List<ValidationIssue> Issues { get; } = [];
    /// <summary>
    /// Errors and Warnings are recomputed from Issues on every access; an empty list has no errors.
    /// </summary>
    public bool HasErrors => Issues.Any(i => i.Severity == IssueSeverity.Error);
    public IEnumerable<ValidationIssue> Errors => Issues.Where(i => i.Severity == IssueSeverity.Error);
    public IEnumerable<ValidationIssue> Warnings => Issues.Where(i => i.Severity == IssueSeverity.Warning);
}
