/*
 * Appends timestamped, leveled lines to one file per day under the local application data folder,
 * and routes Trace errors and warnings into the same writer. Info, Warn and Error all funnel into
 * Write, which builds the text first and then appends it under one lock; PruneOldLogs deletes aged
 * files by the file-name pattern Write produces. Every file operation swallows its exceptions.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace SelsaRel.App.Services;

/// <summary>
/// The app's log: rare events and unexpected failures worth a log entry
/// onto <c>%LocalAppData%\SelsaRel\logs</c> — one file per day. Not
/// for routine progress. Logging never throws: an unwritable log must not be what crashes the
/// app. File I/O is serialized; <see cref="AppLogTraceListener"/> copies trace errors and warnings
/// into this same log.
/// </summary>
public static class AppLog
{
	/// <summary>
	/// One lock for every writer in the process, so lines from different threads never interleave
	/// inside a file.
	/// </summary>
	private static readonly object Gate = new();

	/// <summary>
	/// Resolved once, from the user's local application data folder.
	/// </summary>
	public static string LogFolder { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelsaRel", "logs");

	public static void Info(string message) => Write("INFO", message, null);

	public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

	public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

	/// <summary>Removes log files last written more than <paramref name="days"/> ago (default two weeks).</summary>
	public static void PruneOldLogs(int days = 14)
	{
		try
		{
			// A missing folder means nothing was ever written, so there is nothing to enumerate.
			if (!Directory.Exists(LogFolder))
				return;
			// With the default 14, a file last written more than 14 days ago is deleted; only
			// names matching the selsarel-*.log pattern that Write uses are touched.
			var cutoff = DateTime.UtcNow.AddDays(-days);
			foreach (var file in Directory.EnumerateFiles(LogFolder, "selsarel-*.log"))
				if (File.GetLastWriteTimeUtc(file) < cutoff)
					File.Delete(file);
		}
		catch (Exception)
		{
		}
	}

	private static void Write(string level, string message, Exception? exception)
	{
		// Local time is read once and both stamps the line and picks the day's file, so an entry
		// written just after midnight lands in the new day's file with a matching stamp.
		var now = DateTime.Now;
		var line = new StringBuilder()
			.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" [").Append(level).Append("] ")
			.Append(message);
		// The exception's full ToString, stack trace included, goes on the lines after the
		// message.
		if (exception is not null)
			line.AppendLine().Append(exception);
		line.AppendLine();
		// The text is built before the lock is taken, so the lock covers only the file I/O.
		var text = line.ToString();
		try
		{
			lock (Gate)
			{
				// Created on every write, so a deleted log folder comes back with the next entry.
				Directory.CreateDirectory(LogFolder);
				File.AppendAllText(Path.Combine(LogFolder, "selsarel-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"), text);
			}
		}
		catch (Exception)
		{
		}
	}
}

/// <summary>
/// A trace listener that copies trace errors and warnings into the app log. Installed once per process.
/// </summary>
internal sealed class AppLogTraceListener : System.Diagnostics.TraceListener
{
	public static void Install()
	{
		try
		{
			// Scanning for an existing instance means repeated Install calls add only one
			// listener.
			foreach (System.Diagnostics.TraceListener listener in System.Diagnostics.Trace.Listeners)
				if (listener is AppLogTraceListener)
					return; // installed once per process - don't stack listeners
			System.Diagnostics.Trace.Listeners.Add(new AppLogTraceListener());
		}
		catch (Exception ex)
		{
			// The failure is itself logged through AppLog, which never throws.
			AppLog.Warn("Trace warnings can't be copied to the log", ex);
		}
	}

	public override void TraceEvent(System.Diagnostics.TraceEventCache? eventCache, string source, System.Diagnostics.TraceEventType eventType, int id, string? message) =>
		Forward(eventType, message);

	public override void TraceEvent(System.Diagnostics.TraceEventCache? eventCache, string source, System.Diagnostics.TraceEventType eventType, int id, string? format, params object?[]? args)
	{
		var message = format;
		// Without arguments the format string is logged as is, and a malformed format falls back
		// to the raw string so the event is still kept.
		if (format is not null && args is { Length: > 0 })
			try { message = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args); }
			catch (FormatException) { }
		Forward(eventType, message);
	}

	// Only whole trace events are forwarded; plain written text is ignored.
	public override void Write(string? message) { }
	public override void WriteLine(string? message) { }

	private static void Forward(System.Diagnostics.TraceEventType eventType, string? message)
	{
		// Empty events are dropped.
		if (string.IsNullOrEmpty(message))
			return;
		// Critical and Error map to ERROR and Warning to WARN; every other event type is
		// discarded.
		if (eventType is System.Diagnostics.TraceEventType.Critical or System.Diagnostics.TraceEventType.Error)
			AppLog.Error(message);
		else if (eventType == System.Diagnostics.TraceEventType.Warning)
			AppLog.Warn(message);
	}
}
