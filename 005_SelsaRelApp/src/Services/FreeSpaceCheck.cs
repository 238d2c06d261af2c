/*
 * Decides whether the output drive has room for an export and words that verdict for display.
 * Before judges against the batch's estimated total before writing starts, and During judges
 * against the bytes still left once writing is under way. Both go through IsLow, which flags too
 * little space in two cases: less free space than needed, or less than the 1 GiB floor whatever
 * the need. For example, 800 MiB free against a 100 MB export reads as Low.
 */
using SelsaRel.App.Dialogs;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Services;

/// <summary>
/// The free-space guard for an export: whether the output drive has room for what a run will
/// write, checked before the run begins and again while it is writing.
/// </summary>
public static class FreeSpaceCheck
{
    /// <summary>The warning floor — one gibibyte: 2^30 bytes.</summary>
    public const long MinimumFreeBytes = 1_073_741_824L;

    /// <summary>Free space at or above this reads as plainly clear. (1.5 GiB.)</summary>
    public const long ClearFreeBytes = 1_610_612_736L;

    /// <summary>Is there too little free space for this much data?</summary>
    public static bool IsLow(long freeBytes, long neededBytes) =>
        freeBytes < neededBytes || freeBytes < MinimumFreeBytes;

    /// <summary>Is there comfortably more than enough?</summary>
    public static bool IsClear(long freeBytes, long neededBytes) =>
        freeBytes >= ClearFreeBytes && freeBytes >= neededBytes + neededBytes / 4;

    /// <summary>
    /// The verdict before a run begins: the output drive has room for what this batch will
    /// write, or it has not.
    /// </summary>
    public static FreeSpaceVerdict Before(FreeSpaceReading reading, ExportSpaceEstimate estimate)
    {
        // A missing estimate throws, but a missing reading falls through to the unknown verdict.
        ArgumentNullException.ThrowIfNull(estimate);
        // The total leaves out sources whose size is unknown, so the message names how many were
        // left out rather than claiming a complete figure.
        string of = estimate.SourcesOfUnknownSize == 0
            ? ""
            : $" (not counting {DisplayFormat.Count(estimate.SourcesOfUnknownSize, "source", "sources")} of unknown size)";
        string needs = $"the export needs about {DisplayFormat.Size(estimate.TotalBytes)}{of}";
        // The low case must be tested before the plain Known case, or every known reading would
        // read as Enough. A Known reading without a FreeBytes value falls to the unknown verdict,
        // as does any state other than Known or Pending.
        return reading switch
        {
            { State: FreeSpaceState.Known, FreeBytes: { } free } when IsLow(free, estimate.TotalBytes) =>
                new(FreeSpaceStatus.Low, $"Only {DisplayFormat.Size(free)} free on the output drive; {needs}."),
            { State: FreeSpaceState.Known, FreeBytes: { } free } =>
                new(FreeSpaceStatus.Enough, $"{DisplayFormat.Size(free)} free on the output drive; {needs}."),
            { State: FreeSpaceState.Pending } => new(FreeSpaceStatus.Unknown, "Checking…"),
            _ => new(FreeSpaceStatus.Unknown, $"The free space on the output drive is unknown; {needs}."),
        };
    }

    /// <summary>
    /// The verdict while bytes are still being written: the drive either has room for what is left
    /// to write or it has not.
    /// </summary>
    public static FreeSpaceVerdict During(FreeSpaceReading reading, long remainingBytes)
    {
        // Only the displayed figure is clamped at zero; IsLow still gets the raw remainingBytes,
        // so an overshoot leaves the 1 GiB floor as the only test.
        string left = $"about {DisplayFormat.Size(Math.Max(0, remainingBytes))} still to be written";
        // The same ordering as Before: low first, then Enough, Pending, and everything else
        // unknown.
        return reading switch
        {
            { State: FreeSpaceState.Known, FreeBytes: { } free } when IsLow(free, remainingBytes) =>
                new(FreeSpaceStatus.Low, $"Only {DisplayFormat.Size(free)} free on the output drive; {left}."),
            { State: FreeSpaceState.Known, FreeBytes: { } free } =>
                new(FreeSpaceStatus.Enough, $"{DisplayFormat.Size(free)} free; {left}."),
            { State: FreeSpaceState.Pending } => new(FreeSpaceStatus.Unknown, "Checking the free space…"),
            _ => new(FreeSpaceStatus.Unknown, "Free space unknown"),
        };
    }
}
