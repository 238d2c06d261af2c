/*
 * The per-step reading of a snapshot: whether the run lists a step at all, and each step's tally
 * against the count it is heading for, which Fraction turns into a share of the step.
 */
namespace SelsaRel.Core.Export;

public sealed partial record ExportTelemetrySnapshot
{
    /// <summary>Whether this run does <paramref name="step"/> — it is among <see cref="Steps"/>.</summary>
    public bool Lists(ExportStep step) => Steps.Any(timing => timing.Step == step);

    /// <summary>
    /// The step's tally and the count it is heading for: sources read of those planned, pages
    /// written into PDFs, text pages settled, load-file records written, the one combined PDF,
    /// portfolio files embedded. Steps without a tally give (0, 0).
    /// </summary>
    public (int Done, int Estimate) Progress(ExportStep step) => step switch
    {
        ExportStep.Sources => (SourcesRead, Sources),
        ExportStep.Pdfs => (PdfPagesWritten, Pages),
        ExportStep.Combine => (Timing(step)?.Duration is null ? 0 : 1, 1),
        ExportStep.Text => (TextPagesDone, Pages),
        ExportStep.LoadFiles => (LoadFileRecords, Documents),
        ExportStep.Portfolio => (PortfolioFilesEmbedded, PortfolioFiles),
        _ => (0, 0),
    };
}
