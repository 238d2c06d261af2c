namespace SelsaRel.App.Services.Monitoring;

/// <summary>One reading of the disk the work is done against, beside this app's own writes to it.</summary>
/// <param name="FreeSpace">The free space the operating system reported for the disk the work writes to.</param>
/// <param name="SelsarelWriteBytesPerSecond">
/// The rate at which every process of the app has written since the previous reading, or null when the previous
/// reading is unknown or inconsistent with this one, or where a working process's counters could not be read.
/// </param>
public sealed record DiskSample(
    FreeSpaceReading FreeSpace,
    double? SelsarelWriteBytesPerSecond)
{
    /// <summary>Gets the reading of a disk whose free space could not be read, every part of it absent.</summary>
    public static DiskSample Unknown { get; } = new(new FreeSpaceReading(FreeSpaceState.Unknown, null, null), null);
}
