namespace SelsaRel.Core.Export;

/// <summary>The steps of an export run, in the order they can run. The values run from zero without gaps: <see cref="ExportTelemetry"/> indexes by them.</summary>
public enum ExportStep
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
