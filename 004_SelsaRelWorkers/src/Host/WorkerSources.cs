/*
 * Keeps track of the source ids this worker has open in the shared catalog. Each entry records the
 * path, file length and last-write ticks it was opened with, plus a last-use timestamp. Prepare
 * reuses an entry only when all three still match and reopens it otherwise, so a re-exported or
 * modified file is never served from a stale parse. Trim caps the count at MaxOpenSources by
 * closing the least recently used entries, and CloseIdle closes entries unused for a given span.
 * Both close through the catalog and the dictionary together so the two stay in step.
 */
using System.Diagnostics;
using SelsaRel.Pdf;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Host;

/// <summary>What a worker keeps open between jobs, bounded and kept fresh.</summary>
/// <remarks>
/// The parsed data is the whole point of the worker pool, but an unbounded cache would turn a
/// long export or a chat session into tens of open PDFs. The other bound is the catalog's own
/// byte budgets.
/// </remarks>
internal sealed class WorkerSources
{
    public const int MaxOpenSources = 32;

    /// <summary>
    /// File paths are case-insensitive on Windows, so there a path differing only in letter case
    /// counts as the same file.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private readonly PdfSourceCatalog _catalog;
    /// <summary>
    /// Keyed by source id: each id has at most one open document at a time.
    /// </summary>
    private readonly Dictionary<int, Entry> _open = new();

    public WorkerSources(PdfSourceCatalog catalog) => _catalog = catalog;

    public int Count => _open.Count;

    /// <summary>
    /// Makes <paramref name="source"/> the open document for its id, reopening it when the id
    /// now names a different path (ids repeat across exports and across per-worker copies).
    /// </summary>
    public void Prepare(SourceRef source)
    {
        (long length, long ticks) = Stamp(source.Path);

        // The stamp is taken before the lookup, so the reuse check and any new entry use the same
        // length and ticks.
        if (_open.TryGetValue(source.Id, out Entry? entry))
        {
            // Reuse requires the same path, the same length and the same last-write time; any
            // difference falls through to a close and reopen.
            if (string.Equals(entry.Path, source.Path, PathComparison)
                && entry.Length == length && entry.Ticks == ticks)
            {
                entry.LastUse = Stopwatch.GetTimestamp();
                return;
            }

            // Same id, different file (re-export) or a changed file: a stale parse must go.
            _catalog.Close(source.Id);
            _open.Remove(source.Id);
        }

        // Opening validates the password too; Catalog.Open throws a friendly error.
        _catalog.Open(source.Id, source.Path, source.Password);
        // The entry is recorded only after Open returns, so a failed open leaves no entry for this
        // id, and any earlier entry has already been removed.
        _open[source.Id] = new Entry(source.Path, length, ticks) { LastUse = Stopwatch.GetTimestamp() };
    }

    /// <summary>Closes the least recently used sources while there are too many open.</summary>
    public void Trim()
    {
        if (_open.Count <= MaxOpenSources)
        {
            return;
        }

        // With 35 entries open, Take(3) closes the three with the oldest LastUse. ToList takes a
        // snapshot first, because Close removes entries from _open while the loop runs.
        foreach ((int id, _) in _open.OrderBy(pair => pair.Value.LastUse).Take(_open.Count - MaxOpenSources).ToList())
        {
            Close(id);
        }
    }

    /// <summary>Closes the sources a job left parsed but no longer uses (see <see cref="Trim"/>).</summary>
    public void CloseIdle(TimeSpan idle)
    {
        long now = Stopwatch.GetTimestamp();
        // The snapshot lets Close remove entries during the loop.
        foreach ((int id, Entry entry) in _open.ToList())
        {
            // The comparison uses >=, so an idle span of zero closes every open entry.
            if (Stopwatch.GetElapsedTime(entry.LastUse, now) >= idle)
            {
                Close(id);
            }
        }
    }

    private void Close(int id)
    {
        _catalog.Close(id);
        _open.Remove(id);
    }

    private static (long Length, long Ticks) Stamp(string path)
    {
        try
        {
            FileInfo file = new(path);
            return file.Exists ? (file.Length, file.LastWriteTimeUtc.Ticks) : (-1L, -1L);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Unreadable now: a mismatching stamp forces a reopen, which reports the real error.
            return (-1L, -1L);
        }
    }

    /// <summary>
    /// LastUse sits outside the positional members so it can be updated in place on each reuse.
    /// </summary>
    private sealed record Entry(string Path, long Length, long Ticks)
    {
        public long LastUse { get; set; }
    }
}
