/*
 * Feeds the export's issue list with worker failures, low disk space and low memory, each filed
 * through ExportTelemetry.AddIssue. Worker failures are classified, de-duplicated by job id and
 * held in a pending list. Each OnWorkerFailure and Poll drops the pending failures that a
 * skipped-source issue already covers, and files the rest once they are MatchGrace old, or all at
 * once on a final Poll. Disk and memory readings pass through latches that file one issue when the
 * level first turns low and stay silent until it recovers. One lock guards the pending list, the
 * seen ids and both latches.
 */
using System.IO;
using SelsaRel.App.Dialogs;
using SelsaRel.Core.Export;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>
/// Turns what a running export observes about itself into <see cref="ExportIssue"/>s, the one kind
/// of thing the issues panel lists: a worker process that died, the disk filling mid-run, and
/// memory running low. The job kind decides the treatment of a worker failure.
/// </summary>
/// <remarks>
/// Worker failures are buffered for a short grace period: a metadata failure may also be
/// reported by the document read as a skipped source, and then it is not filed twice.
/// </remarks>
public sealed class ExportIssueLedger
{
	/// <summary>Free share under which memory counts as low.</summary>
	public const double LowMemoryShare = 0.10;

	/// <summary>Free share above which it counts as recovered (hysteresis against a threshold flap).</summary>
	public const double ClearMemoryShare = 0.15;

	/// <summary>How long a worker failure is held back, waiting for the document read's own issue.</summary>
	public static readonly TimeSpan MatchGrace = TimeSpan.FromSeconds(5);

	private readonly ExportTelemetry _telemetry;
	private readonly Func<TimeSpan> _clock;
	private readonly object _gate = new();
	private readonly List<(TimeSpan At, WorkerFailure Failure)> _pending = new();
	/// <summary>
	/// Job ids already accepted; the set is never cleared, so a non-zero job id files at most one
	/// failure over the ledger's life.
	/// </summary>
	private readonly HashSet<long> _seenJobs = new();

	// Sticky: once the disk has run low, saying so per batch adds nothing.
	private bool _diskLow;

	// Same, for memory: a scan can cross back and forth near the threshold, one issue worth.
	private bool _memoryLow;

	public ExportIssueLedger(ExportTelemetry telemetry, Func<TimeSpan>? clock = null)
	{
		_telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
		if (clock is null)
		{
			// Without an injected clock, times are measured from the ledger's construction.
			var watch = System.Diagnostics.Stopwatch.StartNew();
			clock = () => watch.Elapsed;
		}
		_clock = clock;
	}

	/// <summary>True while the disk-space warning stands; it re-arms once free space clears.</summary>
	public bool IsDiskSpaceLow
	{
		get { lock (_gate) return _diskLow; }
	}

	/// <summary>True while the memory warning stands.</summary>
	public bool IsMemoryLow
	{
		get { lock (_gate) return _memoryLow; }
	}

	public static WorkerFailureTreatment Classify(WorkerFailure failure)
	{
		ArgumentNullException.ThrowIfNull(failure);

		// Speculative prefetch: the consumer never asked for this job.
		if (failure.Priority == JobPriority.Background)
			return WorkerFailureTreatment.IgnoredBackground;

		// Job kinds are matched as exact, case-sensitive strings; any kind not named here,
		// ReadMetadata included, is counted.
		return failure.JobKind switch
		{
			// The export counts OCR failures itself.
			"Ocr" => WorkerFailureTreatment.IgnoredCountedByExport,
			// These failures end the export; that is the run's error to report.
			"WriteDocument" or "ExtractText" => WorkerFailureTreatment.IgnoredEndsExport,
			_ => WorkerFailureTreatment.Counted,
		};
	}

	/// <summary>
	/// A worker failure: buffers an issue naming the file, the page, and the reason, unless its kind
	/// is one the export reports another way, or the same job has already failed.
	/// </summary>
	public void OnWorkerFailure(WorkerFailure failure)
	{
		ArgumentNullException.ThrowIfNull(failure);

		if (Classify(failure) != WorkerFailureTreatment.Counted)
			return;

		lock (_gate)
		{
			// A retry arrives under the same job id; one failure is filed once.
			if (failure.JobId != 0 && !_seenJobs.Add(failure.JobId))
				return;

			// The stamp is when the ledger received the failure, taken from the clock, and
			// MatchGrace is measured against it.
			_pending.Add((_clock(), failure));
		}

		// This non-final poll files older failures whose grace has run out; the new one has an age
		// near zero, so it waits.
		Poll();
	}

	/// <summary>
	/// Files the buffered failures the document read hasn't already reported as a skipped source,
	/// once <see cref="MatchGrace"/> has elapsed for each (or at once when <paramref name="final"/>).
	/// </summary>
	public void Poll(bool final = false)
	{
		List<WorkerFailure>? landing = null;

		lock (_gate)
		{
			if (_pending.Count == 0)
				return;

			var reported = _telemetry.GetIssues();
			var now = _clock();
			// Walks backward so RemoveAt does not shift entries still to be visited; inserting at
			// the front of landing restores the order in which the failures were received.
			for (int i = _pending.Count - 1; i >= 0; i--)
			{
				var (at, failure) = _pending[i];

				// Matching runs before the age check, so a failure is dropped if the
				// skipped-source issue is present by the poll that would otherwise file it.
				if (ReportedByExport(failure, reported))
				{
					// The document read already reported this source as skipped.
					_pending.RemoveAt(i);
					continue;
				}

				// Example: a failure stamped at 2 s stays pending on a poll at 4 s and is filed on
				// a poll at 7.5 s; a final poll skips the wait.
				if (!final && now - at < MatchGrace)
					continue;

				_pending.RemoveAt(i);
				(landing ??= new List<WorkerFailure>()).Insert(0, failure);
			}
		}

		if (landing is null)
			return;

		// Added outside the lock, so no outbound call runs under it.
		foreach (var failure in landing)
			_telemetry.AddIssue(ExportIssueKind.WorkerFailure, Describe(failure), sourcePath: failure.SourcePath);
	}

	/// <summary>
	/// Files a disk-space issue the first time free space is observed low for what the run still
	/// has to write, and none while it stands: one more each time it clears and drops again.
	/// </summary>
	/// <returns>The issue when this is the one to say so; <see langword="null"/> otherwise.</returns>
	public ExportIssue? ObserveFreeSpace(FreeSpaceReading reading, long remainingBytes)
	{
		// Readings without a known free-byte count neither raise nor clear the warning.
		if (reading.State != FreeSpaceState.Known || reading.FreeBytes is not { } free)
			return null;

		lock (_gate)
		{
			if (_diskLow)
			{
				// While the latch is set, only IsClear can reset it, and nothing is filed on
				// either transition.
				if (FreeSpaceCheck.IsClear(free, remainingBytes))
					_diskLow = false;
				return null;
			}
			if (!FreeSpaceCheck.IsLow(free, remainingBytes))
				return null;
			_diskLow = true;
		}

		// Filed outside the lock but after the latch was set, so a concurrent reading that also
		// finds the disk low files nothing.
		return _telemetry.AddIssue(ExportIssueKind.LowDiskSpace,
			FreeSpaceCheck.During(reading, remainingBytes).Text + " The export carries on.");
	}

	/// <summary>
	/// Files a memory issue the first time a scan finds free memory below
	/// <see cref="LowMemoryShare"/>, and none while it stands; crossing back above
	/// <see cref="ClearMemoryShare"/> re-arms it.
	/// </summary>
	/// <returns>The issue when this is the one to say so; <see langword="null"/> otherwise.</returns>
	public ExportIssue? ObserveMemory(double freeShare, long? availableBytes = null)
	{
		// NaN or infinite shares are ignored and leave the latch as it was.
		if (!double.IsFinite(freeShare))
			return null;

		lock (_gate)
		{
			// Between 0.10 and 0.15 the latch keeps its state: 0.08 files an issue, 0.12 then
			// files nothing and stays low, 0.16 re-arms, and a later 0.09 files again.
			if (_memoryLow)
			{
				if (freeShare > ClearMemoryShare)
					_memoryLow = false;
				return null;
			}
			if (freeShare >= LowMemoryShare)
				return null;
			_memoryLow = true;
		}

		// Clamped to 0..1 before rounding, so the text always shows 0 to 100; 0.084 prints as 8.
		string percent = Math.Round(Math.Clamp(freeShare, 0, 1) * 100)
			.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
		string? available = availableBytes is { } bytes ? " (" + DisplayFormat.Size(bytes) + ")" : null;
		return _telemetry.AddIssue(ExportIssueKind.LowMemory,
			$"Memory is low: {percent} % free{available}. The export carries on.");
	}

	// Only a metadata failure with a source path can match a skipped-source issue.
	private static bool ReportedByExport(WorkerFailure failure, IReadOnlyList<ExportIssue> reported)
	{
		if (failure.JobKind != "ReadMetadata" || failure.SourcePath is not { } path)
			return false;

		foreach (var issue in reported)
			if (issue.Kind == ExportIssueKind.MetadataUnreadable
				&& issue.SourcePath is { } skipped
				&& SamePath(skipped, path))
				return true;

		return false;
	}

	private static bool SamePath(string a, string b)
	{
		// Identical spellings match at once, without resolving either path.
		if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
			return true;

		// Two spellings of one file compare equal once both are made absolute.
		try
		{
			// Relative paths resolve against the process's current directory, and case is ignored.
			return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
		{
			// A path that GetFullPath rejects counts as no match, so the failure is filed rather
			// than dropped.
			return false;
		}
	}

	/// <summary>The issue text a worker failure becomes: the file, the page when there is one, what broke.</summary>
	internal static string Describe(WorkerFailure failure)
	{
		// Only the file name is kept, not its folder; with no path the name is empty.
		string file = failure.SourcePath is { } path ? Path.GetFileName(path) : "";
		// One-based page number.
		string page = failure.SourcePageIndex is { } index
			? " page " + (index + 1).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
			: "";

		// Example: a CountTextLayerChars failure for in/a.pdf at page index 2 with reason "timed
		// out" and exit code 3 reads "A worker process failed checking the text layer of a.pdf
		// page 3: timed out (exit code 3)".
		string subject = failure.JobKind switch
		{
			"ReadMetadata" => "reading the metadata of " + file,
			"CountTextLayerChars" => "checking the text layer of " + file + page,
			"Probe" => "checking the OCR engine",
			_ => file.Length > 0 ? $"on a {failure.JobKind} job for {file}{page}" : $"on a {failure.JobKind} job",
		};

		// The exit code uses the invariant culture so it prints as a plain number, without
		// grouping.
		string code = failure.ExitCode is { } exitCode ? " (exit code " + exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" : "";
		return $"A worker process failed {subject}: {failure.Reason}{code}";
	}
}
