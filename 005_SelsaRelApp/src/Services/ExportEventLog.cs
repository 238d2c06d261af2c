/*
 * Keeps the export's log as one ordered list of entries plus a separate list of every issue, and
 * records each insertion, rewrite and removal made to the full list in a bounded change buffer
 * that ExportEventLogView replays. Step events, progress notes, manual notes and issues all funnel
 * into AddLine. AddLine caps the lines not flagged as issues at MaxMilestones by removing the
 * oldest one. Page-text issues that arrive close together are folded into one group line, which is
 * rewritten in place. Change positions are absolute longs, so a reader can tell when its position
 * has been trimmed away.
 */
using System.Globalization;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>
/// The export page's event log: every milestone and issue of the run, in order, with the
/// time it happened. Milestone lines are bounded; issue lines are kept.
/// Owned by the UI thread.
/// </summary>
public sealed class ExportEventLog
{
	/// <summary>Condensation: at most one progress line per this span, so the worst case stays bounded.</summary>
	public static readonly TimeSpan ProgressInterval = TimeSpan.FromMinutes(5);

	/// <summary>Issues of the same kind within this window share one "failed on N pages" line.</summary>
	public static readonly TimeSpan OcrGroupWindow = TimeSpan.FromMinutes(1);

	/// <summary>
	/// Bound on the milestone lines: a document worth exporting has far fewer step signposts and
	/// pass starts than page boundaries, so reaching this is damage control, not the common case.
	/// Issue lines are never dropped.
	/// </summary>
	public const int MaxMilestones = 2000;

	/// <summary>The pending view changes' ceiling; past it the view just replaces its whole contents once.</summary>
	internal const int MaxChanges = 4096;

	/// <summary>
	/// _issues receives every issue, including those that only raise a group's count, so it can
	/// hold more issues than _all shows as lines.
	/// </summary>
	private readonly List<ExportLogEntry> _all = [];
	private readonly List<ExportLogEntry> _issues = [];
	/// <summary>
	/// _changes holds only the recent tail of the change history; _changesBase is the absolute
	/// position of its first element, so position p sits at index p - _changesBase.
	/// </summary>
	private readonly List<Change> _changes = [];
	private long _changesBase;

	/// <summary>
	/// Count of lines in _all not flagged as issues, kept in step by AddLine and
	/// DropOldestMilestone so the cap check needs no scan.
	/// </summary>
	private int _milestones;
	/// <summary>
	/// Null until the first progress line; AddProgress then measures from zero, so no progress line
	/// is accepted before ProgressInterval into the run.
	/// </summary>
	private TimeSpan? _lastProgress;

	// The open "failed on N pages" group: the next page-text issue within the window rewrites
	// its line into "OCR failed on N pages within a minute; the first: ...".
	private int _groupIndex = -1;
	/// <summary>
	/// The window is measured from the group's first issue, not its latest, so it does not slide:
	/// issues at 0:00, 0:30 and 0:59 share one line, and one at 1:01 opens a new group.
	/// </summary>
	private TimeSpan _groupStart;
	private int _groupCount;
	private ExportIssue? _groupFirst;

	/// <summary>Every line, in order. Owned by the UI thread; mutate through Add only.</summary>
	public IReadOnlyList<ExportLogEntry> All => _all;

	/// <summary>Just the issues, in order; the filtered view and the issues panel read it.</summary>
	public IReadOnlyList<ExportLogEntry> Issues => _issues;

	/// <summary>Milestone lines condensed away because there were too many; reported at the tail.</summary>
	public long Dropped { get; private set; }

	/// <summary>
	/// H:MM:SS from a run-relative time, in the invariant culture; a negative time reads as 0:00:00.
	/// </summary>
	public static string FormatTime(TimeSpan at)
	{
		// The cast truncates fractions and hours never wrap: 3725.9 s gives 1:02:05 and 90000 s
		// gives 25:00:00.
		long total = Math.Max(0, (long)at.TotalSeconds);
		return string.Create(CultureInfo.InvariantCulture, $"{total / 3600}:{(total / 60) % 60:00}:{total % 60:00}");
	}

	/// <summary>
	/// Posts one pipeline event. Completions carry the step's duration; a step's completion
	/// also carries its snapshot totals at the time it finished, since a failed step's
	/// completion doubles as its failure description.
	/// </summary>
	public ExportLogEntry? Add(ExportEvent entry, ExportTelemetrySnapshot? snapshot = null)
	{
		ArgumentNullException.ThrowIfNull(entry);

		// Only step starts, step completions and milestones become lines; any other event kind
		// returns null and leaves the log untouched.
		switch (entry.Kind)
		{
			case ExportEventKind.StepStarted:
				return AddLine(new ExportLogEntry(entry.At, ExportLogKind.Step, Label(entry.Step, snapshot) + ": started"));
			case ExportEventKind.StepFinished:
				// The duration part stays empty without a snapshot or without a recorded duration
				// for the step; the " · " separator is added only when the summary is non-empty.
				string? took = snapshot?.Timing(entry.Step)?.Duration is TimeSpan duration ? $" in {EtaText.Elapsed(duration)}" : "";
				string outcome = snapshot is null ? "" : Summary(entry.Step, snapshot);
				return AddLine(new ExportLogEntry(entry.At, ExportLogKind.Step, Label(entry.Step, snapshot) + ": done" + took + (outcome.Length > 0 ? " · " + outcome : "")));
			case ExportEventKind.Milestone:
				return AddLine(new ExportLogEntry(entry.At, ExportLogKind.Milestone, entry.Text));
			default:
				return null;
		}
	}

	/// <summary>The step's label, with the OCR pass's "may" where text isn't guaranteed for all its pages.</summary>
	private static string Label(ExportStep step, ExportTelemetrySnapshot? snapshot)
		=> ExportStepRail.Label(step, snapshot?.TextMayOcr ?? false);

	/// <summary>What a completed step accomplished, from its final counters: the log's and issue popovers' shared text.</summary>
	internal static string Summary(ExportStep step, ExportTelemetrySnapshot s)
	{
		// The shell's culture: app text is English, and a counter is a number, not a message.
		var culture = CultureInfo.CurrentCulture;
		// Counters get the culture's grouping separators, e.g. 1234 reads 1,234 under an English
		// culture.
		string N(int value) => value.ToString("N0", culture);
		switch (step)
		{
			case ExportStep.Sources:
				return N(s.SourcesRead) + " " + (s.SourcesRead == 1 ? "source" : "sources")
					+ (s.SourcesFailed > 0 ? ", " + N(s.SourcesFailed) + " unreadable" : "");
			case ExportStep.Pdfs:
				return N(s.PdfPagesWritten) + " " + (s.PdfPagesWritten == 1 ? "page" : "pages")
					+ " in " + N(s.PdfFilesWritten) + " " + (s.PdfFilesWritten == 1 ? "file" : "files");
			case ExportStep.Text:
				string text = N(s.TextPagesDone) + " " + (s.TextPagesDone == 1 ? "page" : "pages");
				// With no OCR attempted, the summary is just the page count; otherwise 40 pages
				// with 10 OCR'd, 3 from cache and 1 failed read "40 pages, 10 OCR'd (3 from the
				// OCR cache), 1 failed".
				if (s.OcrDone + s.OcrFailed == 0)
					return text;
				string cached = s.OcrFromCache > 0 ? " (" + N(s.OcrFromCache) + " from the OCR cache)" : "";
				string failed = s.OcrFailed > 0 ? ", " + N(s.OcrFailed) + " failed" : "";
				return $"{text}, {N(s.OcrDone)} OCR'd{cached}{failed}";
			case ExportStep.LoadFiles:
				return N(s.LoadFileRecords) + " " + (s.LoadFileRecords == 1 ? "document" : "documents");
		}
		// Steps not listed here yield an empty string, which Add treats as having no outcome.
		return "";
	}

	// --- incremental views' shared slab: internal, consumed by ExportEventLogView -------------

	/// <summary>The position just past the last recorded change; a view that has applied everything resumes here.</summary>
	internal long ChangesEnd => _changesBase + _changes.Count;

	/// <summary>
	/// Everything since <paramref name="from"/>, in order; false when <paramref name="from"/>
	/// predates what the slab still holds (trimmed), so the reader replaces whole content instead.
	/// </summary>
	internal bool TryGetChanges(long from, out IReadOnlyList<Change> changes)
	{
		// Positions already trimmed from the front cannot be replayed, so the caller must rebuild
		// instead.
		if (from < _changesBase)
		{
			changes = Array.Empty<Change>();
			return false;
		}

		// A position past the end is clamped and yields an empty list, not an exception; GetRange
		// returns a new list, so later records do not change what the caller holds.
		int start = (int)Math.Min(from - _changesBase, _changes.Count);
		changes = _changes.GetRange(start, _changes.Count - start);
		return true;
	}

	private ExportLogEntry AddLine(ExportLogEntry line)
	{
		// The count is raised before the check, so the 2001st non-issue line first removes the
		// oldest one and then is appended.
		if (!line.IsIssue)
		{
			_milestones++;
			if (_milestones > MaxMilestones)
				DropOldestMilestone();
		}
		// Any Remove is recorded before this Add, so a replaying view removes first and then
		// appends at the same index the log used.
		_all.Add(line);
		Record(new Change(ChangeKind.Add, _all.Count - 1, line));
		return line;
	}

	/// <summary>
	/// Condenses the oldest milestone away, shifting the open OCR group's index when its line
	/// sat past it.
	/// </summary>
	private void DropOldestMilestone()
	{
		// Scans from the front and skips issue lines, which are never removed.
		int i = _all.FindIndex(e => !e.IsIssue);
		if (i < 0)
			return;

		_all.RemoveAt(i);
		_milestones--;
		Dropped++;
		// The group line moves down one slot when the removed line sat before it; without this, a
		// later rewrite would overwrite the wrong entry.
		if (_groupIndex > i)
			_groupIndex--;
		Record(new Change(ChangeKind.Remove, i, null));
	}

	private void Record(Change change)
	{
		_changes.Add(change);
		// Example: the 4097th record trims 2048 entries from the front and advances _changesBase
		// by 2048, leaving 2049; a view positioned below the new base then gets false from
		// TryGetChanges.
		if (_changes.Count <= MaxChanges)
			return;

		// Drop half rather than one, so the trim runs once per many records; a view this far
		// behind reads "fell out" and replaces whole content once instead.
		int drop = _changes.Count / 2;
		_changes.RemoveRange(0, drop);
		_changesBase += drop;
	}

	/// <summary>
	/// One recorded change to what <see cref="All"/> holds, for incremental views: a view that
	/// has applied every change replays the same list this log has. A <c>Replace</c> carries the
	/// entry the index now holds (an OCR grouping rewrite).
	/// </summary>
	internal readonly record struct Change(ChangeKind Kind, int Index, ExportLogEntry? Entry);

	internal enum ChangeKind { Add, Replace, Remove }

	/// <summary>
	/// Posts a progress line, unless the last one is less than <see cref="ProgressInterval"/> old.
	/// </summary>
	public bool AddProgress(TimeSpan at, string text)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(text);
		// With the five-minute interval, calls at 3, 6, 10 and 11 minutes accept only 6 and 11,
		// because each call is measured from the last accepted line.
		if (at - (_lastProgress ?? TimeSpan.Zero) < ProgressInterval)
			return false;

		_lastProgress = at;
		AddLine(new ExportLogEntry(at, ExportLogKind.Progress, text));
		return true;
	}

	/// <summary>
	/// A manual note (the error path's "stopped: ..." line).
	/// <paramref name="kind"/> defaults to <see cref="ExportLogKind.Milestone"/>; issues go through AddIssue.
	/// </summary>
	public ExportLogEntry AddMilestone(TimeSpan at, string text,
		ExportLogKind kind = ExportLogKind.Milestone)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(text);
		// Both issue kinds are refused, since only AddIssue keeps the Issues list and the OCR
		// grouping up to date.
		if (kind is ExportLogKind.Issue or ExportLogKind.OcrFailures)
			throw new ArgumentOutOfRangeException(nameof(kind), kind, "Issues go through AddIssue.");
		return AddLine(new ExportLogEntry(at, kind, text));
	}

	/// <summary>
	/// Adds an issue. Ordinary issues land as they come; a
	/// <see cref="ExportIssueKind.OcrFailed"/> opens a group line whose text is rewritten
	/// while follow-ups arrive within a minute of the group's start, so a run with nothing
	/// readable reads as one problem, not hundreds.
	/// </summary>
	public void AddIssue(ExportIssue issue)
	{
		ArgumentNullException.ThrowIfNull(issue);

		var line = new ExportLogEntry(issue.At, ExportLogKind.Issue, issue.Message, issue.PageIndex);
		_issues.Add(line);

		if (issue.Kind != ExportIssueKind.OcrFailed)
		{
			AddLine(line);
			return;
		}

		// Other issue kinds arriving in between leave the group open; a page-text issue past the
		// window opens a fresh group instead.
		if (_groupIndex >= 0 && _groupFirst is { } first && issue.At - _groupStart < OcrGroupWindow)
		{
			_groupCount++;
			// The rewritten line keeps the first issue's time and page index and counts every
			// page-text issue since the group opened, e.g. three within 59 s give "OCR failed on 3
			// pages within a minute; the first: ...".
			var grouped = new ExportLogEntry(first.At, ExportLogKind.OcrFailures,
				"OCR failed on " + _groupCount.ToString("N0", CultureInfo.CurrentCulture) + " pages within a minute; the first: "
					+ first.Message + " (“Issues only” lists each)",
				first.PageIndex);
			// The line is replaced in place rather than re-added, and recorded as a Replace so
			// views update just that row.
			_all[_groupIndex] = grouped;
			Record(new Change(ChangeKind.Replace, _groupIndex, grouped));
			return;
		}

		_groupFirst = issue;
		_groupStart = issue.At;
		_groupCount = 1;
		// A group's first line carries the plain message; it takes the counted form only once a
		// second issue joins.
		AddLine(new ExportLogEntry(issue.At, ExportLogKind.OcrFailures, issue.Message, issue.PageIndex));
		// Read after AddLine, which may have removed an older line, so the index comes from the
		// final count.
		_groupIndex = _all.Count - 1;
	}
}
