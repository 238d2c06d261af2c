/*
 * Hands log lines from any thread to a thread-pool worker. The _draining flag, flipped from 0 to 1
 * by whichever poster wins it, lets at most one drain run at a time, so lines reach the writer in
 * posting order.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace SelsaRel.App.Services;

/// <summary>
/// Ordered, non-blocking handoff from the UI thread to the log-file writer. Every line posted
/// is written, in order.
/// </summary>
public sealed class ExportLogMirror
{
	private readonly ConcurrentQueue<string> _lines = new();
	private int _draining;
	private readonly Action<string> _write;

	public ExportLogMirror(Action<string> write)
	{
		_write = write ?? throw new ArgumentNullException(nameof(write));
	}

	/// <summary>Queues one whole line; empty or whitespace is dropped.</summary>
	public void Post(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
			return;

		_lines.Enqueue(line);
		// The line is enqueued before the flag is tried, so either the running drain or its
		// closing re-check picks it up.
		if (Interlocked.CompareExchange(ref _draining, 1, 0) == 0)
			ThreadPool.QueueUserWorkItem(_ => Drain());
	}

	/// <summary>
	/// Queues one log entry as "Export: " followed by its text.
	/// </summary>
	public void Post(ExportLogEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		Post("Export: " + entry.Text);
	}

	private void Drain()
	{
		while (true)
		{
			// Writer exceptions are swallowed line by line, so one failing write does not stop the
			// lines queued behind it.
			while (_lines.TryDequeue(out string? line))
			{
				try
				{
					_write(line);
				}
				catch
				{
					// A logging failure is never worse than not logging at all.
				}
			}

			// After the flag is cleared, the queue is checked again. A line posted after the last
			// dequeue saw the flag still set and started no drain, so this loop takes it up unless
			// a new poster has already won the flag.
			Volatile.Write(ref _draining, 0);
			if (_lines.IsEmpty || Interlocked.CompareExchange(ref _draining, 1, 0) != 0)
				break;
		}
	}
}
