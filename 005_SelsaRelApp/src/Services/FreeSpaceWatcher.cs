/*
 * Keeps a current reading of the free space on the drive an export writes to. The drive is read on
 * a timer thread at once and then every ReadInterval, and again on CheckNow; Changed is raised on
 * that thread whenever the reading differs from the last one. The folder need not exist yet: the
 * drive is the one its path is rooted on.
 */
using System.Security;

namespace SelsaRel.App.Services;

/// <summary>
/// Watches the free space on the output volume's drive, so the export page can weigh it against
/// the export's <c>ExportSpaceEstimate</c> before and during a run.
/// </summary>
public sealed class FreeSpaceWatcher : IDisposable
{
    /// <summary>How often the drive is read again.</summary>
    public static readonly TimeSpan ReadInterval = TimeSpan.FromSeconds(2);

    private readonly string _folder;
    private readonly Timer _timer;
    private FreeSpaceReading _current = new(FreeSpaceState.Pending, null, null);
    /// <summary>1 while a read runs, so a slow drive never has two reads stacked on it.</summary>
    private int _reading;
    private volatile bool _disposed;

    public FreeSpaceWatcher(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
        _timer = new Timer(_ => Read(), null, TimeSpan.Zero, ReadInterval);
    }

    /// <summary>The latest reading; <see cref="FreeSpaceState.Pending"/> until the drive first answers. Any thread may read it.</summary>
    public FreeSpaceReading Current => Volatile.Read(ref _current);

    /// <summary>Raised on a timer thread when <see cref="Current"/> changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Reads the drive again now rather than at the next interval.</summary>
    public void CheckNow()
    {
        if (!_disposed)
        {
            ThreadPool.QueueUserWorkItem(_ => Read());
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
    }

    /// <summary>The free space of the drive <paramref name="folder"/> is on.</summary>
    public static FreeSpaceReading ReadDrive(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root))
            {
                return new FreeSpaceReading(FreeSpaceState.Unknown, null, null);
            }

            var drive = new DriveInfo(root);
            return drive.IsReady
                ? new FreeSpaceReading(FreeSpaceState.Known, drive.AvailableFreeSpace, drive.TotalSize)
                : new FreeSpaceReading(FreeSpaceState.Unknown, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or SecurityException or NotSupportedException)
        {
            // A network share or a missing drive letter has no drive to ask.
            return new FreeSpaceReading(FreeSpaceState.Unknown, null, null);
        }
    }

    private void Read()
    {
        if (_disposed || Interlocked.Exchange(ref _reading, 1) != 0)
        {
            return;
        }

        try
        {
            var reading = ReadDrive(_folder);
            var previous = Interlocked.Exchange(ref _current, reading);
            if (!_disposed && reading != previous)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            // A handler's failure must not end the timer's thread.
            AppLog.Warn("Free-space watch: handling a reading failed", ex);
        }
        finally
        {
            Volatile.Write(ref _reading, 0);
        }
    }
}
