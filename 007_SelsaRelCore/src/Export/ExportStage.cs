namespace SelsaRel.Core.Export;

/// <summary>The stage a progress report belongs to; each value is the <see cref="ExportStep"/> of the same number.</summary>
public enum ExportStage
{
    Check = 0,
    Sources,
    Pdfs,
    Text,
    LoadFiles,
    Combine,
    Portfolio,
    Finishing,
}
