/*
 * Checks the verdicts FreeSpaceCheck gives for a free-space reading against what an export still
 * has to write, and that FreeSpaceWatcher.ReadDrive gives a known, positive free space for a path
 * whose folders don't exist yet.
 */
using SelsaRel.App.Services;
using SelsaRel.Core.Export;

namespace SelsaRel.Tests.App;

/// <summary>The export window's free-space verdicts, and the watcher's reading of a real drive.</summary>
public sealed class FreeSpaceTests
{
    private const long MiB = 1024 * 1024;

    [Fact]
    public void LessRoomThanIsLeftToWriteOrUnderTheFloorIsLow()
    {
        // 3000 MiB free against 4000 MiB still to write is 1000 MiB short, so the verdict is low;
        // the same 4000 MiB against 8000 MiB free is enough.
        var tight = FreeSpaceCheck.During(new FreeSpaceReading(FreeSpaceState.Known, 3000 * MiB, null), 4000 * MiB);
        // 800 MiB free is more than the 100 MiB estimate, yet the verdict is still low, so Before
        // also holds a minimum free space beyond the estimate.
        var underFloor = FreeSpaceCheck.Before(new FreeSpaceReading(FreeSpaceState.Known, 800 * MiB, null), new ExportSpaceEstimate(100 * MiB, 0, 0, 0));
        var roomy = FreeSpaceCheck.During(new FreeSpaceReading(FreeSpaceState.Known, 8000 * MiB, null), 4000 * MiB);

        Assert.True(tight.IsLow);
        Assert.StartsWith("Only ", tight.Text);
        Assert.True(underFloor.IsLow);
        Assert.Equal(FreeSpaceStatus.Enough, roomy.Status);
        Assert.Equal(FreeSpaceStatus.Unknown, FreeSpaceCheck.During(new FreeSpaceReading(FreeSpaceState.Pending, null, null), 1).Status);
    }

    [Fact]
    public void TheWatcherReadsTheDriveOfAFolderNotYetMade()
    {
        // Neither folder is created, so ReadDrive has to find the drive from a path that doesn't
        // exist.
        var reading = FreeSpaceWatcher.ReadDrive(Path.Combine(Path.GetTempPath(), "selsarel-not-made", "VOL001"));

        Assert.Equal(FreeSpaceState.Known, reading.State);
        Assert.True(reading.FreeBytes > 0);
    }
}
