/*
 * Builds one display row per worker slot from a WorkerActivity snapshot and renders it as a single
 * line of text. From prefers the running job when there is one, describing it with terse wording
 * plus EtaText's elapsed time and output name. Without a job, it picks fixed text from the slot
 * state. TagOf supplies the kind tag, and the retry flag is computed once and carried on every
 * row.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;
/// <summary>
/// The row model over one worker slot — raw worker state in,
/// text-only fields out.
/// </summary>
/// <param name="Slot">0-based slot index.</param>
/// <param name="Id">"W" followed by the 1-based slot number.</param>
/// <param name="Tag">PDF | TEXT | OCR | META | START | IDLE — the running
/// kind; START marks a slot starting, restarting or checking the OCR
/// engine.</param>
/// <param name="Background">Whether the slot runs in the background.</param>
/// <param name="Doing">Operator words — never null.</param>
/// <param name="Time">Elapsed time of the running job; "" when idle.</param>
/// <param name="Retry">A retry is pending or the job is a later attempt.</param>
public sealed record ExportWorkerRow(
    int Slot,
    string Id,
    string Tag,
    bool Background,
    string Doing,
    string Time,
    bool Retry)
{
    /// <summary>
    /// The row as one line of flat operator text.
    /// </summary>
    public override string ToString()
    {
        // Columns are separated by two spaces and a background slot adds " BG" after the tag, e.g.
        // "W2  PDF BG  Copy.pdf · 40 pp · 1 min 05 s".
        var text = new StringBuilder()
            .Append(Id).Append("  ").Append(Tag);
        if (Background)
        {
            text.Append(" BG");
        }

        text.Append("  ").Append(Doing);
        // Idle and starting rows have an empty Time, so they end without the " · " separator.
        if (Time.Length > 0)
        {
            text.Append(" · ").Append(Time);
        }

        if (Retry)
        {
            text.Append("  RETRY");
        }

        return text.ToString();
    }
    /// <summary> One worker's snapshot, spelled out for the operator.
    /// </summary>
    public static ExportWorkerRow From(
        WorkerActivity activity, IFormatProvider? provider = null)
    {
        ArgumentNullException.ThrowIfNull(activity);
        provider ??= CultureInfo.CurrentCulture;
        // The label is 1-based and uses the invariant culture, so slot 0 is always "W1" whatever
        // provider is passed.
        string id = "W"
            + (activity.Slot + 1).ToString(CultureInfo.InvariantCulture);
        // A missing Scheduling reads as foreground.
        bool background =
            activity.Scheduling?.Background ?? false;
        // Retry is set for a pending retry or for any job whose Attempt is above 1, and it is kept
        // on rows without a job too.
        bool retry = activity.RetryPending
            || (activity.Job is { Attempt: > 1 } retrying
                && retrying.Attempt > 1);
        if (activity.Job is { } job)
        {
            // A canceled job keeps its description and elapsed time, with " · stopping" appended.
            string doing = Describe(job, provider)
                + (job.Canceled ? " · stopping" : "");
            return new ExportWorkerRow(
                activity.Slot, id, TagOf(job.Kind),
                background, doing, EtaText.Elapsed(job.Elapsed), retry);
        }

        // Without a job, Starting and Restarting get START and Unstarted and Stopped get IDLE, all
        // with Background forced false. Any other state reads "Idle" and keeps the slot's
        // Background flag.
        return activity.State switch
        {
            WorkerSlotState.Starting => new ExportWorkerRow(
                activity.Slot, id, "START", false, "Starting…", "", retry),
            WorkerSlotState.Restarting => new ExportWorkerRow(
                activity.Slot, id, "START", false,
                "Restarting (crash or hang)", "", retry),
            WorkerSlotState.NotStarted => new ExportWorkerRow(
                activity.Slot, id, "IDLE", false, "Not started", "", retry),
            WorkerSlotState.Stopped => new ExportWorkerRow(
                activity.Slot, id, "IDLE", false, "Stopped", "", retry),
            _ => new ExportWorkerRow(
                activity.Slot, id, "IDLE", background, "Idle", "", retry),
        };
    }
    /// <summary> The kind tag for a worker's current job. </summary>
    public static string TagOf(WorkerJobKind kind) => kind switch
    {
        WorkerJobKind.WriteDocument => "PDF",
        WorkerJobKind.ExtractText or WorkerJobKind.CountTextLayerChars => "TEXT",
        WorkerJobKind.Ocr => "OCR",
        WorkerJobKind.ReadMetadata => "META",
        _ => "START",
    };
    /// <summary>
    /// Unlike EtaText.Doing, this leaves out the verb, leaves the kind to the Tag column and always
    /// includes a write's page count. An unlisted kind, which TagOf tags START, reads "Checking the
    /// OCR engine".
    /// </summary>
    private static string Describe(WorkerJobInfo job, IFormatProvider provider)
    {
        string source = job.SourcePath is { } path
            ? Path.GetFileName(path) : "a source";
        string page = job.SourcePageIndex is { } index
            ? " p. " + (index + 1).ToString("N0", provider)
            : "";
        return job.Kind switch
        {
            WorkerJobKind.WriteDocument => EtaText.OutputName(job)
                + (job.PageCount is { } pages
                    ? " · " + EtaText.Pages(pages, provider) : ""),
            WorkerJobKind.Ocr => source + page,
            WorkerJobKind.ExtractText => source + page
                + " (text layer)",
            WorkerJobKind.CountTextLayerChars => source + page
                + " (checking the text layer)",
            WorkerJobKind.ReadMetadata => source
                + " (metadata)",
            _ => "Checking the OCR engine",
        };
    }
}
