/*
 * Holds a lock file beside a project, or beside the untitled project's autosave copy, for as long
 * as this window works on it. The lock is the file itself, opened with no sharing, so another
 * window or another user (over a share) can't open it while it is held, and it is deleted when the
 * lock is released. A lock file a crash left behind is held by nobody, so the next attempt takes it
 * over. A folder where no lock file can be made (read-only, gone, access denied) gives no lock, and
 * says so apart from a lock held elsewhere.
 */
namespace SelsaRel.App.Services;

/// <summary>How an attempt to take a lock file ended.</summary>
public enum FileLockResult
{
    /// <summary>This instance holds the lock now.</summary>
    Acquired,

    /// <summary>Another window or user holds it.</summary>
    HeldElsewhere,

    /// <summary>No lock file could be made there (a read-only or missing folder, no access); nobody holds it.</summary>
    Unavailable,
}

/// <summary>A held lock file: the project (or autosave copy) it sits beside is this instance's until it is disposed.</summary>
public sealed class FileLock : IDisposable
{
    private FileStream? _stream;

    private FileLock(FileStream stream) => _stream = stream;

    /// <summary>Takes the lock file at <paramref name="lockPath"/>; <paramref name="fileLock"/> is set only when it was acquired.</summary>
    public static FileLockResult TryAcquire(string lockPath, out FileLock? fileLock)
    {
        fileLock = null;
        try
        {
            // No sharing at all keeps every other opener out while the stream is open, and
            // DeleteOnClose removes the file with the lock, also when the process ends abruptly.
            FileStream stream = new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            fileLock = new FileLock(stream);
            return FileLockResult.Acquired;
        }
        catch (IOException ex) when (ex is not (DirectoryNotFoundException or PathTooLongException) && File.Exists(lockPath))
        {
            // The file is there and refuses to open: someone has it open.
            return FileLockResult.HeldElsewhere;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Warn("The lock file " + lockPath + " couldn't be made", ex);
            return FileLockResult.Unavailable;
        }
    }

    /// <summary>Releases the lock and deletes its file; a second call does nothing.</summary>
    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
    }
}
