/*
 * Keeps a UI list in step with an ExportEventLog in one of two modes. In the full mode it replays
 * the log's recorded Add, Replace and Remove changes from the last applied position. In
 * issues-only mode it appends the issues list's new tail. When the position was trimmed, the
 * filter changed, or a change does not fit the target's current shape, it rewrites the whole
 * target and resets the position to the log's end.
 */
namespace SelsaRel.App.Services;

/// <summary>
/// The "Issues only" filter's incremental view: copies the new suffix of a target list (the
/// full log, or its <see cref="ExportEventLog.Issues"/>) instead of rebuilding its whole
/// content on every source change. Replaying the log's own recorded changes reproduces the
/// full list's exact order, condensed milestones included. A change it cannot follow (one far
/// enough behind to have fallen out of the bounded change buffer) replaces the list once.
/// Owned by the UI thread.
/// </summary>
public sealed class ExportEventLogView
{
	private readonly ExportEventLog _log;
	private readonly IList<ExportLogEntry> _target;
	private readonly Action<IReadOnlyList<ExportLogEntry>>? _replaceAll;

	// Changes applied so far; the next Sync's catch-up starts here.
	private long _applied;

	private bool _issuesOnly;
	/// <summary>
	/// Starts stale so the first Sync fills the target whatever it held before.
	/// </summary>
	private bool _stale = true;

	/// <summary>
	/// <paramref name="replaceAll"/>, when given, replaces the target's whole contents in place of
	/// clearing and refilling it item by item. The first Sync fills the target.
	/// </summary>
	public ExportEventLogView(ExportEventLog log, IList<ExportLogEntry> target,
		Action<IReadOnlyList<ExportLogEntry>>? replaceAll = null)
	{
		_log = log ?? throw new ArgumentNullException(nameof(log));
		_target = target ?? throw new ArgumentNullException(nameof(target));
		_replaceAll = replaceAll;
	}

	/// <summary>
	/// Switching the filter marks the whole view stale, so the next sync replaces its content
	/// at once. No-op when the value doesn't actually change.
	/// </summary>
	public bool IssuesOnly
	{
		get => _issuesOnly;
		set
		{
			if (_issuesOnly == value)
				return;
			_issuesOnly = value;
			_stale = true;
		}
	}

	/// <summary>
	/// Catches the target up to the log. A stale view, or one whose changes fell out of the
	/// bounded change buffer, replaces the whole target once.
	/// </summary>
	public void Sync()
	{
		if (_issuesOnly)
			SyncIssues();
		else
			SyncAll();
	}

	private void SyncIssues()
	{
		var issues = _log.Issues;
		// A target longer than the issues list can't be caught up by appending.
		if (_stale || _target.Count > issues.Count)
		{
			Replace(issues);
			return;
		}

		// The issues list only grows, so appending its new tail is enough.
		for (int i = _target.Count; i < issues.Count; i++)
			_target.Add(issues[i]);
	}

	private void SyncAll()
	{
		if (!_stale && _log.TryGetChanges(_applied, out var changes))
		{
			foreach (var change in changes)
			{
				switch (change.Kind)
				{
					// Each change applies only where its index fits the target, e.g. an Add must
					// land exactly at the end; any mismatch means the target has drifted and falls
					// through to a rebuild.
					case ExportEventLog.ChangeKind.Add when change.Index == _target.Count:
						_target.Add(change.Entry!);
						continue;
					case ExportEventLog.ChangeKind.Replace when change.Index < _target.Count:
						_target[change.Index] = change.Entry!;
						continue;
					case ExportEventLog.ChangeKind.Remove when change.Index < _target.Count:
						_target.RemoveAt(change.Index);
						continue;
				}

				// A change this view can't follow: rebuild rather than throw.
				Replace(_log.All);
				return;
			}

			// ChangesEnd is the position right after the last change just applied, since nothing
			// is recorded while this loop runs.
			_applied = _log.ChangesEnd;
			return;
		}

		Replace(_log.All);
	}

	private void Replace(IReadOnlyList<ExportLogEntry> entries)
	{
		if (_replaceAll is not null)
		{
			_replaceAll(entries);
		}
		else
		{
			_target.Clear();
			foreach (var entry in entries)
				_target.Add(entry);
		}
		// Both modes record the log's current end here, so a later full-mode sync replays only
		// what follows this snapshot.
		_applied = _log.ChangesEnd;
		_stale = false;
	}
}
