namespace SelsaRel.Core.Export;

/// <summary>What an <see cref="ExportEvent"/> records.</summary>
public enum ExportEventKind
{
    StepStarted = 0,
    StepFinished,
    Milestone,
    Issue,
}
