/*
 * Captures a file's full path, length and UTC last-write ticks, and TryRead returns false instead
 * of throwing when the file is missing or its path or metadata cannot be read.
 */
namespace SelsaRel.Ocr;

/// <summary>
/// The identity of a PDF as it is on disk: full path, length and last write time.
/// A changed file is a different file.
/// </summary>
internal readonly record struct SourceStamp(string FullPath, long Length, long LastWriteTicks)
{
    public static bool TryRead(string path, out SourceStamp stamp)
    {
        stamp = default;
        try
        {
            var info = new FileInfo(Path.GetFullPath(path));
            if (!info.Exists)
            {
                return false;
            }

            // UTC ticks keep the stamp independent of the machine's time zone.
            stamp = new SourceStamp(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
