/*
 * Carries a point-in-time picture of an export as init-only values: elapsed time, whether it has
 * finished, the current stage, per-stage timings, and counters for sources, PDFs, text and OCR
 * pages, load-file records, portfolio files and issues. The derived members read only these
 * values. TextPagesDone adds up the counters of text pages whose layer is settled. DocumentsDone
 * picks whichever counter belongs to the current Step and returns 0 for stages without one.
 * Fraction first uses Timing to find a stage's entry in Steps, then combines that entry's start
 * and duration with the done and estimate pair from Progress to give a 0..1 figure for a progress
 * display.
 */
namespace SelsaRel.Core.Export;

/// <summary>
/// A point-in-time summary of an export in flight (§20.6). The engine emits these
/// on its cadence into its load-time subscribers and retains the latest one for
/// <see cref="ExportEngine.TelemetrySnapshot"/>; like the engine's other change
/// notifications it crosses no queue, so a consumer marshals it to its own context.
/// The UI renders the timings and counts, so this crosses process boundaries; the
/// shape is versioned when that surface exists.
/// </summary>
public sealed partial record ExportTelemetrySnapshot
{
    /// <summary>
    /// Wall time since the export started, frozen at the snapshot — when it finished
    /// or was cancelled. A run report's total (§20.12).
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>Whether the export has finished or was cancelled.</summary>
    public bool Finished { get; init; }

    /// <summary>The stage in progress, or the stage reached when the export finished or was cancelled.</summary>
    public ExportStep? Step { get; init; }

    /// <summary>
    /// How long each stage in <see cref="ExportProgress.Steps"/> has taken or is
    /// taking, in progress order; a stage that has not started yet carries nothing.
    /// </summary>
    public IReadOnlyList<ExportStepTiming> Steps { get; init; } = [];

    /// <summary>
    /// Whether a page's text layer may still be ready when <em>OCR</em> asks for it
    /// — an OCR text block was enqueued and has not been resolved — so a text page
    /// counted under <see cref="TextLayerPages"/> might move to
    /// <see cref="OcrNeeded"/> in a later snapshot (§20.6). Extracted text lands
    /// page by page, ahead of OCR; in a mixed document — some pages covered by
    /// extracted text, some needing OCR — <see cref="Step"/> still reports
    /// "Recognizing text" then, so this is the flag that tells a consumer the
    /// classification is not yet final. False once every text/OCR block the export
    /// enqueued has resolved — the <see cref="ExportProgress.Steps"/> gate that
    /// <see cref="ExportProgress.TextPages"/> observes — so on a run that never
    /// enqueued any (PDFs off) it stays false throughout.
    /// </summary>
    public bool TextMayOcr { get; init; }

    /// <summary>Documents in the project.</summary>
    public int Documents { get; init; }

    /// <summary>Pages in the project.</summary>
    public int Pages { get; init; }

    /// <summary>PDF files the export will write.</summary>
    public int PdfFiles { get; init; }

    /// <summary>Sources read so far (succeeded or failed).</summary>
    public int Sources { get; init; }

    /// <summary>Sources decoded successfully.</summary>
    public int SourcesRead { get; init; }

    /// <summary>Sources that could not be read; their pages are skipped.</summary>
    public int SourcesFailed { get; init; }

    /// <summary>PDF files fully written.</summary>
    public int PdfFilesWritten { get; init; }

    /// <summary>Pages written into PDF files; an OCR index page included.</summary>
    public int PdfPagesWritten { get; init; }

    /// <summary>Documents that reached a finished PDF, so a resume skips them.</summary>
    public int PdfDocumentsWritten { get; init; }

    /// <summary>Text pages covered by extracted text (§17.4), or nothing sought (§17.5).</summary>
    public int TextLayerPages { get; init; }

    /// <summary>Text pages a block was enqueued for: a cache miss or, with the cache off, any run.</summary>
    public int OcrNeeded { get; init; }

    /// <summary>Text pages OCR recognized this run.</summary>
    public int OcrDone { get; init; }

    /// <summary>Text pages satisfied from the cache without running OCR.</summary>
    public int OcrFromCache { get; init; }

    /// <summary>Text pages whose OCR attempt failed, or whose file waited on one that did.</summary>
    public int OcrFailed { get; init; }

    /// <summary>GOOD-rated text pages recognized below the confidence threshold.</summary>
    public int LowConfidence { get; init; }

    /// <summary>Text pages that produced no text.</summary>
    public int Blank { get; init; }

    /// <summary>Text files written, the root text file included.</summary>
    public int TextFilesWritten { get; init; }

    /// <summary>Load-file records written.</summary>
    public int LoadFileRecords { get; init; }

    /// <summary>Portfolio files the portfolio will embed.</summary>
    public int PortfolioFiles { get; init; }

    /// <summary>Portfolio files embedded.</summary>
    public int PortfolioFilesEmbedded { get; init; }

    /// <summary>Issues across the export, even those past <see cref="ExportProgress.RecentIssues"/>'s cap.</summary>
    public int Issues { get; init; }

    /// <summary>The export's issues broken down into counts.</summary>
    public ExportIssueCounts IssueCounts { get; init; }

    /// <summary>Events this snapshot's consumer missed — see the <see cref="ExportEngine.EventDrop"/> event — since the previous one.</summary>
    public long EventsDropped { get; init; }

    /// <summary>
    /// Named work in flight beyond the tally counters (§27.16) — one of the planning,
    /// reading and analysis phases a document source drives — or failing one, the
    /// phase and the failure's message. Null once nothing is in flight.
    /// </summary>
    public string? Activity { get; init; }

    /// <summary>How long <see cref="Activity"/> has been in flight; null when idle.</summary>
    public TimeSpan? ActivityElapsed { get; init; }

    /// <summary>
    /// How many recorded mappings the source-hashing stage (§18.4) checks against the
    /// source on file in this export's run before reading a byte — so the hashes
    /// recomputed concurrently are a sizeable share of the input, and a consumer can
    /// tell the checks under way — from the hashing stand-in source — apart from input
    /// hashing a source with no mapping needs, which runs unmeasured. Null when the run's
    /// plan has no mappings to check: the hashing sweep is not entered at all.
    /// </summary>
    public ExportSourceHashing? SourceHashing { get; init; }

    /// <summary>Text pages whose layer is finished: extracted text, or OCR'd.</summary>
    public int TextPagesDone => TextLayerPages + OcrDone + OcrFailed;

    /// <summary>
    /// Documents done by the current stage's counter as it stands now: PDF documents
    /// written during <see cref="ExportStep.Pdfs"/>, text files during
    /// <see cref="ExportStep.Text"/>, load-file records during
    /// <see cref="ExportStep.LoadFiles"/>, portfolio files embedded during
    /// <see cref="ExportStep.Portfolio"/>, every document during
    /// <see cref="ExportStep.Finishing"/> — other stages have no per-document tally.
    /// </summary>
    public int DocumentsDone =>
        Step switch
        {
            ExportStep.Pdfs => PdfDocumentsWritten,
            ExportStep.Text => TextFilesWritten,
            ExportStep.LoadFiles => LoadFileRecords,
            ExportStep.Portfolio => PortfolioFilesEmbedded,
            ExportStep.Finishing => Documents,
            _ => 0,
        };

    /// <summary>This snapshot's entry for <paramref name="step"/>; null when the step has not started.</summary>
    public ExportStepTiming? Timing(ExportStep step)
    {
        // Linear scan over Steps, which holds one entry per started stage in progress order. The
        // first entry whose Step matches wins, so a stage listed twice would report its earlier
        // entry.
        foreach (var timing in Steps)
        {
            if (timing.Step == step)
            {
                // Returns the entry itself, so a caller sees its Started and Duration exactly as
                // the snapshot recorded them.
                return timing;
            }
        }

        // Reached when the stage has no entry at all, such as a stage not yet started or one this
        // run never enters. Fraction treats this null as no progress.
        return null;
    }

    /// <summary>
    /// How far into <paramref name="step"/> the export is, 0..1: the step's tally counter
    /// over its count estimate while it runs, or 1 once it has finished.
    /// </summary>
    public double Fraction(ExportStep step)
    {
        // The property pattern rejects both a missing entry and an entry whose Started is still
        // null, so either way the stage counts as not begun.
        if (Timing(step) is not { Started: not null } timing)
        {
            // A stage not begun reports 0 whatever its counters say, because Progress is never
            // consulted before the stage starts.
            return 0;
        }

        // A recorded Duration is taken to mean the stage is over. It takes precedence over the
        // counters, so a stage whose tally ended short of its estimate still shows as complete.
        if (timing.Duration is not null)
        {
            return 1;
        }

        // Only a stage that has started and has no Duration yet reaches here. Progress(step)
        // supplies that stage's done tally and its count estimate.
        var (done, estimate) = Progress(step);
        // The cast forces floating-point division, so 3 done of 12 gives 0.25 rather than an
        // integer 0. Clamp caps an overshoot such as 15 of 12 at 1. An estimate of 0 or less
        // returns 0 instead of being used as a divisor.
        return estimate > 0 ? Math.Clamp(done / (double)estimate, 0, 1) : 0;
    }
}
