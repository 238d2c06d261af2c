/*
 * Writes a file so that a reader only ever sees the old content or the whole new content: the
 * bytes go to a uniquely named temporary file beside the target, which then replaces it. A crash
 * can leave such a temporary file behind; SweepStaleTemps removes the old ones.
 */
namespace SelsaRel.Core.Persistence;

/// <summary>Whole-file writes by way of a temporary file in the same folder.</summary>
public static class AtomicFile
{
    /// <summary>Temporary files are named "&lt;file name&gt;.&lt;32 hex digits&gt;.tmp".</summary>
    private const string TempSuffix = ".tmp";

    /// <summary>Writes <paramref name="path"/> through a fresh temporary file, then moves it into
    /// place. The temporary file is removed when writing or moving fails.</summary>
    /// <param name="flushToDisk">Whether the bytes are flushed to the disk before the move.</param>
    /// <param name="overwrite">Whether an existing file is replaced; otherwise the move fails.</param>
    public static void WriteUnique(string path, Action<Stream> write, bool flushToDisk, bool overwrite)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(write);
        var temp = $"{path}.{Guid.NewGuid():N}{TempSuffix}";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(flushToDisk);
            }
            File.Move(temp, path, overwrite);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>Deletes the temporary files <see cref="WriteUnique"/> left beside
    /// <paramref name="path"/> that are older than <paramref name="age"/>; files it can't reach
    /// are left alone.</summary>
    public static void SweepStaleTemps(string path, TimeSpan age)
    {
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (folder is null || !Directory.Exists(folder))
                return;
            var cutoff = DateTime.UtcNow - age;
            foreach (var temp in Directory.EnumerateFiles(folder, Path.GetFileName(path) + ".*" + TempSuffix))
            {
                if (File.GetLastWriteTimeUtc(temp) < cutoff)
                    TryDelete(temp);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A sweep is housekeeping; failing it never fails the write that asked for it.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
