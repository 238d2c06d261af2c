/*
 * Turns monitor samples, worker pool statistics and export telemetry into short display strings
 * and a plain-text bug report with several sections. The small formatters each read only what they
 * are given and fall back to "Measuring…" or "Not measured" when data is absent. Build assembles
 * the report from one ExportDetailsInput, reusing Memory and Percent and the private AppendCpu so
 * that the copied text matches the on-screen figures. Numbers go through the given format
 * provider, defaulting to the current culture; the copy timestamp and processor indices stay
 * invariant.
 */
using System.Globalization;
using System.Text;
using SelsaRel.App.Dialogs;
using SelsaRel.Core.Export;
using SelsaRel.App.Services.Monitoring;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

public static class ExportDetailsText
{
  /// <summary>
  /// Column width that labels are padded to in report lines and step rows so values line up;
  /// settings rows use a wider 16.
  /// </summary>
  const int LabelWidth = 12;

  /// <summary>
  /// Joins whichever of CPU, SelsaRel's share, worker usage and private memory are known with " ·
  /// ". The pool is the larger of the requested and reported worker counts, so 4 requested, 6
  /// reported and 3 busy reads "3 of 6 workers busy".
  /// </summary>
  public static string Vitals(
    MonitorSample? sample, WorkerPoolStats? stats, int workers, IFormatProvider? provider = null)
  {
    provider ??= CultureInfo.CurrentCulture;
    var parts = new List<string>(4);
    if (sample?.AverageBusy is { } cpu) parts.Add($"CPU {Percent(cpu, provider)}");
    if (sample?.Share is { } share) parts.Add($"SelsaRel {Percent(share.Selsarel, provider)}");
    if (workers > 0)
    {
      int pool = Math.Max(workers, stats?.Workers ?? 0);
      parts.Add($"{(stats?.BusyExport ?? 0).ToString("N0", provider)} of {pool.ToString("N0", provider)} " +
        $"{(pool == 1 ? "worker" : "workers")} busy");
    }
    if (sample?.Memory.SelsarelPrivateBytes is { } memory)
      parts.Add($"{DisplayFormat.Size(memory)} private");
    // With no sample and no workers nothing is known yet, so a placeholder is returned rather than
    // an empty string.
    return parts.Count == 0 ? "Measuring…" : string.Join(" · ", parts);
  }

  public static string ShareLegend(CpuShare? share, IFormatProvider? provider = null)
  {
    provider ??= CultureInfo.CurrentCulture;
    // Without a share the legend still explains the three fills, just without percentages.
    return share is null
      ? "SelsaRel (solid) · other programs (hatched) · idle (empty)"
      : $"SelsaRel {Percent(share.Selsarel, provider)} (solid) · other programs {Percent(share.OtherPrograms, provider)} " +
        $"(hatched) · idle {Percent(share.Idle, provider)} (empty)";
  }

  public static string CpuSummary(MonitorSample? sample, IFormatProvider? provider = null)
  {
    provider ??= CultureInfo.CurrentCulture;
    // No sample, or one still in its measuring phase, reads "Measuring…"; any other sample lacking
    // an average was not measured at all.
    if (sample?.AverageBusy is not { } busy)
      return sample is null || sample.Source == ProcessorSource.Measuring ? "Measuring…" : "Not measured";
    string busiest = sample.BusiestProcessor is { } value
      ? ", busiest processor " + Percent(value, provider)
      : "";
    return "Time busy: " + Percent(busy, provider) + " on average" + busiest;
  }

  public static string Memory(MonitorSample? sample, IFormatProvider? provider = null)
  {
    provider ??= CultureInfo.CurrentCulture;
    if (sample is null) return "Measuring…";
    var parts = new List<string>(2);
    var memory = sample.Memory;
    if (memory.SelsarelPrivateBytes is { } private_)
    {
      // Peak is shown only when it exceeds the current figure, so a peak equal to the present
      // value is never repeated.
      string peak = memory.SelsarelPeakPrivateBytes is { } high && high > private_
        ? "peak " + DisplayFormat.Size(high) + ", "
        : "";
      parts.Add($"SelsaRel {DisplayFormat.Size(private_)} private ({peak}window and workers)");
    }
    var machine = memory.Machine;
    if (machine.LoadPercent is not null || machine.AvailablePhysicalBytes is not null)
    {
      string inUse = machine.LoadPercent is { } load
        ? load.ToString("0", provider) + " % of memory in use"
        : "";
      string free = machine.AvailablePhysicalBytes is { } availableBytes
        ? DisplayFormat.Size(availableBytes) + " free"
        : "";
      // Empty halves are filtered out so a missing load or free figure leaves no stray comma.
      parts.Add("this computer: " + string.Join(", ", new[] { inUse, free }.Where(t => t.Length > 0)));
    }
    return parts.Count == 0 ? "Not measured" : string.Join(" · ", parts);
  }

  /// <summary>
  /// Returns zero, one or two lines: metadata reading appears only when there are sources, hashing
  /// only once hashing progress exists.
  /// </summary>
  public static IReadOnlyList<string> Sources(ExportTelemetrySnapshot? snapshot, IFormatProvider? provider = null)
  {
    provider ??= CultureInfo.CurrentCulture;
    if (snapshot is null) return Array.Empty<string>();
    var lines = new List<string>(2);
    if (snapshot.Sources > 0)
      lines.Add($"Metadata: {Count(snapshot.SourcesRead)} of {Count(snapshot.Sources)} read" +
        $"{(snapshot.SourcesFailed > 0 ? " (" + Count(snapshot.SourcesFailed) + " unreadable)" : "")}");
    if (snapshot.SourceHashing is { } hashing)
    {
      // Byte progress is appended only when the total size is known, that is above zero.
      string bytes = hashing.BytesTotal > 0
        ? $" ({DisplayFormat.Size(hashing.BytesDone)} of {DisplayFormat.Size(hashing.BytesTotal)})"
        : "";
      lines.Add($"SHA-256 of sources: {Count(hashing.Done)} of {Count(hashing.Total)}{bytes}" +
        $"{(hashing.Complete ? ", done" : "")}");
    }
    return lines;

    // Local helper for both lines, formatting counts with the provider resolved above.
    string Count(long value) => value.ToString("N0", provider);
  }

  /// <summary>
  /// Returns up to three OCR lines: pages recognised against those that need it (and the forecast,
  /// while that differs), the OCR jobs running or waiting beside the export's own queue, and the
  /// mean time per OCR'd page once one is measured. None without a snapshot.
  /// </summary>
  public static IReadOnlyList<string> Ocr(ExportTelemetrySnapshot? snapshot, int? expectedPages, TimeSpan? meanPerPage,
    int ocrJobs, int queuedExport, IFormatProvider? provider = null)
  {
    provider ??= CultureInfo.CurrentCulture;
    if (snapshot is null) return Array.Empty<string>();
    var lines = new List<string>(3);
    string expected = expectedPages is { } pages && pages != snapshot.OcrNeeded ? $" (about {Count(pages)} expected)" : "";
    string cache = snapshot.OcrFromCache > 0 ? $", {Count(snapshot.OcrFromCache)} from the cache" : "";
    string failed = snapshot.OcrFailed > 0 ? $", {Count(snapshot.OcrFailed)} failed" : "";
    lines.Add($"{Count(snapshot.OcrDone)} of {Count(snapshot.OcrNeeded)} pages recognised{expected}{cache}{failed}");
    lines.Add($"{Count(ocrJobs)} OCR {(ocrJobs == 1 ? "job" : "jobs")} running or waiting · {Count(queuedExport)} export {(queuedExport == 1 ? "job" : "jobs")} queued");
    if (meanPerPage is { } mean)
      lines.Add($"{mean.TotalSeconds.ToString("0.0", provider)} s per OCR'd page on average");
    return lines;

    string Count(long value) => value.ToString("N0", provider);
  }

  /// <summary>The bug report behind the copy button, built from the input alone.</summary>
  public static string Build(ExportDetailsInput input, IFormatProvider? provider = null)
  {
    ArgumentNullException.ThrowIfNull(input);
    provider ??= CultureInfo.CurrentCulture;
    var text = new StringBuilder();
    text.AppendLine("SelsaRel export details");
    // Line skips null or whitespace values, so optional input fields such as Rate, Time left,
    // Basis or Disk simply leave no row when empty.
    Line("Version", input.Version);
    // Fixed pattern and invariant culture keep the timestamp identical whatever culture the
    // figures use.
    Line("Copied", input.CopiedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    // Name and path combine as "name (path)"; either alone is used as is, and neither falls back
    // to "untitled" below.
    string project = input.ProjectName is null
      ? input.ProjectPath ?? ""
      : input.ProjectPath is null ? input.ProjectName : input.ProjectName + " (" + input.ProjectPath + ")";
    Line("Project", project.Length > 0 ? project : "untitled");
    string volume = input.VolumeName is null
      ? input.VolumeFolder ?? ""
      : input.VolumeFolder is null ? input.VolumeName : input.VolumeName + " → " + input.VolumeFolder;
    // An output folder, when set, replaces the volume row entirely.
    if (input.OutputFolder is { Length: > 0 } outputFolder) Line("Output folder", outputFolder);
    else Line("Volume", volume);
    Line("Mode", input.Pace is { Length: > 0 } pace ? input.Mode + " (" + pace + ")" : input.Mode);

    text.AppendLine();
    Line("State", input.State);
    if (input.Telemetry is { } telemetry)
    {
      Line("Progress", $"{Count(telemetry.PdfPagesWritten)} / {Count(telemetry.Pages)} pp written · " +
        $"{Count(telemetry.TextPagesDone)} / {Count(telemetry.Pages)} pp of text · " +
        $"{Count(telemetry.DocumentsDone)} / {Count(telemetry.Documents)} docs · " +
        $"elapsed {EtaText.Elapsed(telemetry.Elapsed)}");
      Line("Issues", telemetry.IssueCounts.Describe(telemetry.Finished, provider));
    }
    Line("Rate", input.Rate);
    Line("Time left", input.TimeLeft);
    Line("Basis", input.Basis);
    if (input.Steps.Count > 0)
    {
      Heading("Steps");
      foreach (var step in input.Steps)
      {
        string state = step.State switch
        {
          ExportStepState.Running => "running" + (step.Detail.Length > 0 ? " " + step.Detail : ""),
          ExportStepState.Done => "done " + step.Detail,
          _ => "not started"
        };
        // PadRight does not truncate, so a label at or beyond the column width pushes its state
        // out of line.
        text.Append("  ").Append(step.Label.PadRight(LabelWidth)).Append(state).AppendLine();
      }
    }

    Heading("Computer");
    Line("System", input.Computer ?? "unknown");
    AppendCpu(text, input.Monitor, provider, Line);
    Line("Memory", Memory(input.Monitor, provider));
    Line("Disk", input.Disk);
    if (input.Monitor?.Disk.SelsarelWriteBytesPerSecond is { } writeRate)
      Line("Writes", DisplayFormat.Size((long)Math.Round(writeRate)) + "/s (SelsaRel's processes, files and pipes)");
    if (input.Ocr.Count > 0)
    {
      Line("OCR", input.Ocr[0]);
      // Further OCR lines get an empty label, which pads to blanks and indents them under the
      // first.
      foreach (string more in input.Ocr.Skip(1)) Line("", more);
    }

    if (input.Workers.Count > 0)
    {
      Heading("Workers");
      foreach (var worker in input.Workers) text.Append("  ").Append(worker).AppendLine();
    }
    if (input.Settings.Count > 0)
    {
      Heading("Settings");
      foreach (var (label, value) in input.Settings)
        text.Append("  ").Append(label.PadRight(16)).Append(value).AppendLine();
    }
    Heading("Events");
    // Tells the reader how many earlier lines were trimmed before the ones kept are listed.
    if (input.EventsDropped > 0)
      text.Append("  (").Append(Count(input.EventsDropped))
        .Append(" earlier lines dropped; every issue is kept)").AppendLine();
    if (input.Events.Count == 0) text.AppendLine("  none yet");
    foreach (var ev in input.Events) text.Append("  ").Append(ev).AppendLine();
    return text.ToString();

    string Count(long value) => value.ToString("N0", provider);
    void Line(string label, string value)
    {
      if (string.IsNullOrWhiteSpace(value)) return;
      text.Append(label.PadRight(LabelWidth)).Append(value).AppendLine();
    }
    // A blank line before each heading separates the sections.
    void Heading(string heading) => text.AppendLine().AppendLine(heading);
  }

  /// <summary>
  /// Writes through the caller's line delegate, so Build's rule of skipping blank values applies
  /// here too.
  /// </summary>
  static void AppendCpu(StringBuilder text, MonitorSample? sample, IFormatProvider provider, Action<string, string> line)
  {
    if (sample is null) { line("CPU", "not measured"); return; }
    var layout = sample.Layout;
    line("Processor",
      (layout.CpuName ?? "unknown") + " · " + MonitorText.CoreCount(layout, provider));
    foreach (string note in MonitorText.LayoutNotes(sample)) line("", note);
    // Without an average the CPU row says why: still measuring, processor figures unreadable, or
    // sampling switched off.
    if (sample.AverageBusy is not { } busy)
    {
      line("CPU", sample.Source == ProcessorSource.Measuring
        ? "measuring"
        : sample.MachineSampling
          ? "not measured (the processor figures can't be read)"
          : "not measured (sampling is off)");
      return;
    }
    var share = sample.Share;
    string split = share is not null
      ? $" · SelsaRel {Percent(share.Selsarel, provider)} · other programs {Percent(share.OtherPrograms, provider)} · idle {Percent(share.Idle, provider)}"
      : "";
    line("CPU", Percent(busy, provider) + " time busy" + split);
    if (sample.Busy.Count == 0) return;
    // Per-processor loads print eight to a row, labelled by index range: 12 processors give rows
    // "0–7:" and "8–11:", and only the first row carries the title.
    const int perRow = 8;
    for (int start = 0; start < sample.Busy.Count; start += perRow)
    {
      int end = Math.Min(start + perRow, sample.Busy.Count);
      var row = new StringBuilder();
      for (int i = start; i < end; i++)
      {
        // On hybrid layouts each value gets a P or E suffix; indices past the known processor list
        // get none.
        string kind = layout.IsHybrid && i < layout.Processors.Count
          ? layout.Processors[i].Kind == CoreKind.Performance ? "P" : "E"
          : "";
        // Each load is clamped to 0–1, rounded to a whole percent and padded to four characters,
        // so 0.375 becomes "  38".
        row.Append(Math.Round(Math.Clamp(sample.Busy[i], 0.0, 1.0) * 100.0)
          .ToString("0", provider).PadLeft(4)).Append(kind);
      }
      line(start == 0 ? "Processors" : "",
        start.ToString(CultureInfo.InvariantCulture) + "–" + (end - 1).ToString(CultureInfo.InvariantCulture) + ":" + row);
    }
  }

  /// <summary>Expected by the time a pace lands, as a sentence; "Not measured" when it isn't measured.</summary>
  public static string AtEnd(string? text) =>
    string.IsNullOrEmpty(text) || text is "Measuring…" or "Not measured"
      ? "Not measured"
      : "At the end: " + text;

  /// <summary>
  /// Clamps a fraction to 0–1 and rounds to a whole percent; non-finite input counts as zero, so
  /// 0.456 gives "46 %", 1.2 gives "100 %" and NaN gives "0 %".
  /// </summary>
  public static string Percent(double share, IFormatProvider? provider = null)
  {
    double value = double.IsFinite(share) ? share : 0;
    double percent = Math.Round(Math.Clamp(value, 0.0, 1.0) * 100.0);
    return percent.ToString("0", provider ?? CultureInfo.CurrentCulture) + " %";
  }
}
