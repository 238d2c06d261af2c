/*
 * Memoises SourceMetadata records under a key of full path, password, file length and last write
 * time, so a file that changes on disk gets a new key and misses. Entries are charged an estimate
 * of their size against a byte budget; once the total passes it, the least recently used entries
 * go first, and a record larger than the whole budget is never kept. All state changes under one
 * lock, since readers run in parallel.
 */
using System.Diagnostics.CodeAnalysis;
using SelsaRel.Core.Export;

namespace SelsaRel.Pdf;

/// <summary>A byte-bounded, least-recently-used cache of source metadata.</summary>
internal sealed class SourceMetadataCache
{
    /// <summary>What one cached record stands for: the file as it was when read, opened with this password.</summary>
    internal readonly record struct Key(string FullPath, string? Password, long Length, DateTime LastWriteTimeUtc);

    /// <summary>Charged per entry on top of its strings and XMP bytes.</summary>
    private const long EntryOverheadBytes = 256;

    private readonly long _budgetBytes;
    private readonly object _gate = new();
    private readonly Dictionary<Key, LinkedListNode<(Key Key, SourceMetadata Metadata, long Size)>> _map = new();
    /// <summary>The front is the most recently used entry.</summary>
    private readonly LinkedList<(Key Key, SourceMetadata Metadata, long Size)> _lru = new();
    private long _bytes;

    public SourceMetadataCache(long budgetBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(budgetBytes);
        _budgetBytes = budgetBytes;
    }

    public int Count { get { lock (_gate) return _map.Count; } }

    /// <summary>
    /// The key for the file at <paramref name="fullPath"/> as it is now, or null when the file
    /// can't be found or measured.
    /// </summary>
    public static Key? KeyFor(string fullPath, string? password)
    {
        try
        {
            var file = new FileInfo(fullPath);
            return file.Exists ? new Key(file.FullName, password, file.Length, file.LastWriteTimeUtc) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public bool TryGet(Key key, [MaybeNullWhen(false)] out SourceMetadata metadata)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                metadata = node.Value.Metadata;
                return true;
            }
        }

        metadata = null;
        return false;
    }

    /// <summary>Stores or replaces the record for <paramref name="key"/>, evicting the least recently used records past the budget.</summary>
    public void Add(Key key, SourceMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        long size = SizeOf(metadata);
        lock (_gate)
        {
            if (_map.Remove(key, out var old))
            {
                _lru.Remove(old);
                _bytes -= old.Value.Size;
            }

            if (size > _budgetBytes)
                return;

            _map[key] = _lru.AddFirst((key, metadata, size));
            _bytes += size;
            while (_bytes > _budgetBytes && _lru.Last is { } victim)
            {
                _lru.RemoveLast();
                _map.Remove(victim.Value.Key);
                _bytes -= victim.Value.Size;
            }
        }
    }

    /// <summary>Two bytes per character of every key and value, plus the XMP bytes and a fixed overhead.</summary>
    private static long SizeOf(SourceMetadata metadata)
    {
        long size = EntryOverheadBytes + (metadata.Xmp?.LongLength ?? 0)
            + 2L * ((metadata.Md5?.Length ?? 0) + (metadata.Sha1?.Length ?? 0) + (metadata.ReadFailure?.Length ?? 0));
        foreach (var (key, value) in metadata.Info)
            size += 2L * (key.Length + (value?.Length ?? 0));
        return size;
    }
}
