namespace SelsaRel.Core.Export;

/// <summary>How far an export run has got with one of its steps.</summary>
public enum ExportStepState
{
    NotStarted = 0,
    Running,
    Done,
}
